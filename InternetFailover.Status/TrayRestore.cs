/*
 * Runs as the local system account to start the status program with a tray argument in each
 * qualifying user session. Run checks the account and that the program exists, then lists up to 32
 * sessions. For each session that passes Eligible, it calls StartUserTray, which takes the session
 * user's token, builds that user's environment and launches the program under it. Per-session
 * failures are counted and logged, and the exit code sums up the outcome.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace InternetFailover.Status;

internal static class TrayRestore
{
    /// <summary>
    /// Session 0 is never chosen, and only a session whose state value is 0 qualifies; session 1 in
    /// state 0 passes.
    /// </summary>
    internal static bool Eligible(int sessionId, int state) => sessionId > 0 && state == 0;
    /// <summary>
    /// Program path three folders below the given Program Files folder.
    /// </summary>
    internal static string Target(string programFiles) => Path.Combine(programFiles, "NorleZo", "Status", "InternetFailover.Status.exe");

    /// <summary>
    /// Returns 1 when not running as the system account and 2 when the program is missing. Returns
    /// 3 when sessions cannot be listed and 4 when any launch or the loop failed. Otherwise it
    /// returns 0, including when no session qualified.
    /// </summary>
    internal static int Run()
    {
        if (!WindowsIdentity.GetCurrent().IsSystem)
        {
            return 1;
        }
        var exe = Target(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        if (!File.Exists(exe))
        {
            return 2;
        }
        var started = 0;
        var failed = 0;
        nint sessions = 0;
        try
        {
            if (!WTSEnumerateSessionsW(0, 0, 1, out sessions, out var count))
            {
                // Returning here skips the result log, though the finally block still frees the
                // buffer.
                return 3;
            }
            // At most 32 sessions are examined, whatever count the call reports.
            for (var offset = 0; offset < Math.Min(count, 32); offset++)
            {
                // Each entry lies one struct size after the previous one in the buffer the
                // enumeration call filled.
                var session = Marshal.PtrToStructure<Session>(sessions + offset * Marshal.SizeOf<Session>());
                if (!Eligible(session.Id, session.State))
                {
                    continue;
                }
                try
                {
                    StartUserTray(session.Id, exe);
                    started++;
                }
                catch (Win32Exception exception)
                {
                    // A failed session is counted and logged, and the loop goes on to the next
                    // session.
                    failed++;
                    UiDiagnosticLog.Write("tray-restore-error", new { error = exception.NativeErrorCode });
                }
            }
        }
        catch (Exception exception)
        {
            // Any other exception ends the loop where it stands; programs already started keep
            // running.
            failed++;
            UiDiagnosticLog.Write("tray-restore-error", new { exception = exception.GetType().Name });
        }
        finally
        {
            if (sessions != 0)
            {
                // The buffer came from the enumeration call and is released with its matching free
                // function.
                WTSFreeMemory(sessions);
            }
        }
        UiDiagnosticLog.Write("tray-restore-result", new { started, failed });
        return failed == 0 ? 0 : 4;
    }

    /// <summary>
    /// Throws Win32Exception at the first failing call; the finally block releases every token and
    /// environment block acquired before that point.
    /// </summary>
    private static void StartUserTray(int session, string exe)
    {
        nint accessToken = 0, linkedToken = 0, environment = 0;
        try
        {
            if (!WTSQueryUserToken((uint)session, out accessToken)) ThrowLastError();
            if (!GetTokenInformation(accessToken, 18, out var elevation, sizeof(int), out _)) ThrowLastError();
            nint identity = accessToken;
            // When the elevation value is 2, the linked token replaces the session token, and the
            // environment and the new process both use whichever token was chosen.
            if (elevation == 2)
            {
                if (!GetLinkedToken(accessToken, 19, out linkedToken, IntPtr.Size, out _)) ThrowLastError();
                identity = linkedToken;
            }
            if (!CreateEnvironmentBlock(out environment, identity, false)) ThrowLastError();
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = "winsta0\\default", Flags = 1, ShowWindow = 0 };
            // Passed as a StringBuilder because CreateProcessAsUserW may write into its
            // command-line buffer.
            var commandLine = new StringBuilder($"\"{exe}\" --tray");
            if (!CreateProcessAsUserW(identity, exe, commandLine, 0, 0, false, 0x08000400, environment, Path.GetDirectoryName(exe), ref startup, out var process)) ThrowLastError();
            // The new process is not waited on; both returned handles are closed at once.
            CloseHandle(process.Thread);
            CloseHandle(process.Process);
        }
        finally
        {
            if (environment != 0) DestroyEnvironmentBlock(environment);
            if (linkedToken != 0) CloseHandle(linkedToken);
            if (accessToken != 0) CloseHandle(accessToken);
        }
    }

    /// <summary>
    /// Must run right after the failing call so the recorded error code still belongs to that call.
    /// </summary>
    private static void ThrowLastError() => throw new Win32Exception(Marshal.GetLastWin32Error());

    [StructLayout(LayoutKind.Sequential)] private struct Session { public int Id; public nint Name; public int State; }
    [StructLayout(LayoutKind.Sequential)] private struct ProcessInfo { public nint Process; public nint Thread; public int ProcessId; public int ThreadId; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo { public int Size; public string? Reserved; public string? Desktop; public string? Title; public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags; public short ShowWindow, ReservedSize; public nint ReservedBytes, StdInput, StdOutput, StdError; }

    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSEnumerateSessionsW(nint server, int reserved, int version, out nint sessions, out int count);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(nint memory);
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint session, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(nint token, int type, out int info, int size, out int needed);
    [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)] private static extern bool GetLinkedToken(nint token, int type, out nint info, int size, out int needed);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);
    [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(nint environment);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUserW(nint token, string app, StringBuilder command, nint processAttributes, nint threadAttributes, bool inherit, int flags, nint environment, string? directory, ref StartupInfo startup, out ProcessInfo process);
}
