/*
 * Starts the tray status window, or runs one of two one-shot modes chosen by a single command-line
 * argument and exits with its code. In the normal path the window does not start under the SYSTEM
 * account, only one instance runs per session, app data is migrated, and crash handlers send
 * unhandled exceptions to the diagnostic log before the message loop starts. ReceiverDriverRepair
 * finds the matching USB receivers through WMI, plans repairs with ReceiverDriverPolicy, and runs
 * a helper for each target. It then polls until the device reports WinUSB with no error and
 * records the outcome in a JSON report.
 */
using System.Diagnostics;
using System.Management;
using System.Security.Principal;
using System.Text.Json;
using InternetFailover.Core;

namespace InternetFailover.Status;

internal static class Program
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so each session can run its
    /// own window.
    /// </summary>
    private const string SingleInstanceMutex = @"Local\LanviVex.InternetHealthIQ.Status";

    [STAThread]
    private static int Main(string[] args)
    {
        // The mode flags must be the only argument; any other combination falls through to normal
        // startup.
        if (args.Length == 1 && args[0] == "--restore-tray-after-install")
        {
            return TrayRestore.Run();
        }

        if (args.Length == 1 && args[0] == "--repair-receiver-drivers")
        {
            return ReceiverDriverRepair.Run();
        }

        // Both one-shot modes are checked before this, so they are not blocked by this check.
        if (WindowsIdentity.GetCurrent().IsSystem)
        {
            return 1;
        }

        using Mutex instance = new(true, SingleInstanceMutex, out bool first);
        // Mono keeps a named mutex inside its own process, so the running window is asked too.
        first = first && !StatusForm.InstanceRunning();
        // A later launch brings the running window forward unless it was started with --tray, and
        // exits with 0 either way.
        if (!first)
        {
            if (!args.Contains("--tray", StringComparer.Ordinal))
            {
                StatusForm.ShowExistingInstance();
            }
            return 0;
        }
        // Migration failures are ignored so that the window still starts.
        try
        {
            AppDataMigration.EnsureAndMigrate();
        }
        catch
        {
        }
        ApplicationConfiguration.Initialize();
        // With CatchException, UI-thread exceptions go to the ThreadException handler below.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => UiDiagnosticLog.WriteRemoteIssue("ui-unhandled-exception", e.Exception, "status-ui");
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception exception)
            {
                UiDiagnosticLog.WriteRemoteIssue("process-unhandled-exception", exception, "status-ui");
            }
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            UiDiagnosticLog.WriteRemoteIssue("unobserved-task-exception", e.Exception, "status-ui");
            // Marking the exception observed stops it from being raised again after it is logged.
            e.SetObserved();
        };
        bool startHidden = args.Contains("--tray", StringComparer.Ordinal);
        UiDiagnosticLog.Write("tray-started", new
        {
            ProductVersion = Application.ProductVersion.Split('+')[0],
            StartHidden = startHidden,
            SessionId = Process.GetCurrentProcess().SessionId,
            Administrator = new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator)
        });
        Application.Run(new StatusForm(startHidden));
        return 0;
    }
}

internal static class ReceiverDriverRepair
{
    /// <summary>
    /// Lists present PnP devices whose id starts with either USB prefix; "\\\\" in C# yields the
    /// doubled backslash that WQL needs for one. A missing error code becomes -1.
    /// </summary>
    internal static ReceiverUsbDevice[] ReadDevices()
    {
        using ManagementObjectSearcher searcher = new(
            "SELECT PNPDeviceID,Service,ConfigManagerErrorCode FROM Win32_PnPEntity WHERE Present = TRUE AND (PNPDeviceID LIKE 'USB\\\\VID_0BDA&PID_2832%' OR PNPDeviceID LIKE 'USB\\\\VID_0BDA&PID_2838%')");
        using ManagementObjectCollection results = searcher.Get();
        return results.Cast<ManagementObject>().Select(d => new ReceiverUsbDevice(
            $"{d["PNPDeviceID"]}",
            $"{d["Service"]}",
            Convert.ToInt32(d["ConfigManagerErrorCode"] ?? -1))).ToArray();
    }

    /// <summary>
    /// Returns 1 if the policy refuses or the report cannot be written; repair failures still
    /// return 0 and show up only as "attention-required" in the report.
    /// </summary>
    internal static int Run()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        bool administrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        if (!ReceiverDriverPolicy.CanRepair(identity.IsSystem, administrator))
        {
            return 1;
        }

        List<object> items = [];
        string summary = "checked";
        try
        {
            // The driver folder is resolved two levels above the program folder.
            string driverRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "ADSBiq", "driver"));
            string helper = Path.Combine(driverRoot, "wdi-simple.exe");
            ReceiverDriverTarget[] targets = ReceiverDriverPolicy.Plan(ReadDevices());
            foreach (ReceiverDriverTarget target in targets)
            {
                // Devices are read again before each target because an earlier repair can change
                // them; a target that no longer plans is skipped without a report entry.
                ReceiverDriverTarget? current = ReceiverDriverPolicy.Plan(ReadDevices())
                    .FirstOrDefault(t => t.Pid == target.Pid && t.Composite == target.Composite);
                if (current is null)
                {
                    continue;
                }
                if (!current.RepairAllowed)
                {
                    summary = "attention-required";
                    items.Add(new { Pid = target.Pid, Bulk = target.Composite, Result = "skipped-to-protect-working-receiver" });
                    continue;
                }

                // For example, a composite target with Pid 2838 writes to "repair-2838-mi00".
                string output = Path.Combine(driverRoot, "repair-" + target.Pid + (target.Composite ? "-mi00" : "-whole"));
                // An existing output folder that is a reparse point stops the whole run, so the
                // helper never writes through a link.
                if (Directory.Exists(output) && File.GetAttributes(output).HasFlag(FileAttributes.ReparsePoint))
                {
                    throw new IOException("Driver destination is a reparse point.");
                }

                ProcessStartInfo start = new(helper)
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = driverRoot,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                foreach (string argument in ReceiverDriverPolicy.Arguments(target, output))
                {
                    start.ArgumentList.Add(argument);
                }
                using Process process = Process.Start(start) ?? throw new IOException("Driver helper did not start.");
                // Reading both redirected pipes keeps the helper from stalling on a full buffer.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // After two minutes the helper's whole process tree is killed and waited on, so
                // its exit code is final before the next target.
                if (!process.WaitForExit(120_000))
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit();
                    summary = "attention-required";
                    items.Add(new { Pid = target.Pid, Bulk = target.Composite, Result = "timeout" });
                    continue;
                }
                bool ready = false;
                string key = target.Pid + (target.Composite ? ":0" : ":whole");
                // Polls up to ten times, 500 ms apart, until every device with the target's
                // hardware key is error-free on WinUSB; a nonzero exit stops polling early.
                for (int i = 0; i < 10; i++)
                {
                    ReceiverUsbDevice[] after = ReadDevices()
                        .Where(d => ReceiverDriverPolicy.HardwareKey(d.Id) == key)
                        .ToArray();
                    ready = after.Length > 0 &&
                        after.All(d => d.ErrorCode == 0 && d.Service.Equals("WinUSB", StringComparison.OrdinalIgnoreCase));
                    if (ready || process.ExitCode != 0)
                    {
                        break;
                    }
                    Thread.Sleep(500);
                }
                if (!ready || process.ExitCode != 0)
                {
                    summary = "attention-required";
                }
                items.Add(new
                {
                    Pid = target.Pid,
                    Bulk = target.Composite,
                    Result = ready ? "verified-winusb" : "driver-not-ready",
                    Exit = process.ExitCode
                });
            }
        }
        catch (Exception problem)
        {
            summary = "attention-required";
            items.Add(new { ErrorType = problem.GetType().Name });
        }
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            AtomicJsonFile.Write(Path.Combine(AppPaths.Root, "receiver-driver-repair.json"), JsonSerializer.Serialize(new
            {
                CheckedAt = DateTimeOffset.UtcNow, Result = summary, SystemIdentity = identity.IsSystem,
                Administrator = administrator, SessionId = Process.GetCurrentProcess().SessionId, Items = items
            }));
        }
        catch
        {
            return 1;
        }
        return 0;
    }
}

internal static class ReceiverInventoryState
{
    /// <summary>
    /// True only when "receivers" exists and is null or an empty array; a missing property gives
    /// false.
    /// </summary>
    internal static bool IsEmpty(JsonElement root) =>
        root.TryGetProperty("receivers", out JsonElement receivers) &&
        (receivers.ValueKind == JsonValueKind.Null ||
         receivers.ValueKind == JsonValueKind.Array && receivers.GetArrayLength() == 0);
}

/// <summary>
/// Point-in-time health of the USB receivers and their decoders.
/// </summary>
internal sealed record UsbHealthSnapshot(
    DateTimeOffset ObservedAtUtc,
    string Assessment,
    bool SharedHub,
    int DecoderProcesses,
    UsbReceiverDeviceHealth[] Devices);

internal sealed record UsbReceiverDeviceHealth(
    string ReceiverKey,
    string Product,
    string Manufacturer,
    string Role,
    bool Present,
    string HubId,
    int Transitions,
    DateTimeOffset LastChangeUtc,
    long StableSeconds,
    bool DriverMissing = false);
