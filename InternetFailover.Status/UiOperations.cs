/*
 * Records UI diagnostics, checks for and installs application updates, and reports the health of
 * attached USB radio receivers. Diagnostic events go to a per-day JSON-lines file with a size cap
 * and 30-day retention. Exceptions meant for remote reporting are also queued as redacted
 * single-record files, with at most 100 kept. Automatic update checks download a signed manifest,
 * check its Authenticode signature and then parse it, while manual checks read a small JSON
 * document. An offer is then downloaded with a size bound, hash-verified and launched. The
 * receiver monitor samples WMI at most every five seconds and keeps per-device state between
 * samples to grade stability.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Management;
using System.Security.Principal;
using InternetFailover.Core;
namespace InternetFailover.Status;

/// <summary>
/// Every write happens under Gate, so the retention pass, the size check and the append never
/// interleave across threads.
/// </summary>
internal static class UiDiagnosticLog
{
    private static readonly object Gate = new();
    private static readonly string Root = AppPaths.Diagnostics;
    /// <summary>
    /// This is 5 MiB per UTC day. Once the day's file reaches it, further events that day are
    /// dropped rather than rotated.
    /// </summary>
    private const long DailyCap = 5 * 1024 * 1024;
    /// <summary>
    /// Holds the UTC date on which retention last ran. It starts at the default DateTime, so the
    /// first write in the process always triggers a retention pass.
    /// </summary>
    private static DateTime _cleaned;

    public static void Write(string eventName, object? detail = null)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Root);
                var today = DateTime.UtcNow.Date;
                if (_cleaned != today)
                {
                    ApplyRetention();
                    _cleaned = today;
                }

                var path = Path.Combine(Root, $"ui-{DateTime.UtcNow:yyyy-MM-dd}.jsonl");
                // The size is checked before appending, so a file can pass the cap by one line.
                // For example, a file at 5,242,879 bytes still gets the next line.
                if (File.Exists(path) && new FileInfo(path).Length >= DailyCap) return;
                var line = JsonSerializer.Serialize(new { timestampUtc = DateTimeOffset.UtcNow, eventName, detail });
                // Writing UTF-8 without a BOM keeps every line a bare JSON object for line-by-line
                // readers.
                File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
            }
        }
        catch
        {
            // Diagnostics must never affect the user-visible operation.
        }
    }

    /// <summary>
    /// Logs the issue locally, then queues a filtered copy as its own file. The queue step has its
    /// own catch, so a queue failure never prevents the local line.
    /// </summary>
    public static void WriteRemoteIssue(string eventName, Exception exception, string component)
    {
        // This local line keeps the exception message unfiltered. Only the queued record below
        // passes through Safe and Redact.
        Write(eventName, new { component, exception.Message, exception.GetType().Name });
        try
        {
            var queue = Path.Combine(AppPaths.Queue, "diagnostics-pending");
            Directory.CreateDirectory(queue);
            // Identifiers keep only whitelisted characters, and free text has patterns replaced.
            // The version drops build metadata, so "1.2.3+abc" becomes "1.2.3".
            var item = new
            {
                timestampUtc = DateTimeOffset.UtcNow,
                @event = Safe(eventName, 64),
                component = Safe(component, 64),
                exception = Safe(exception.GetType().Name, 128),
                message = Redact(exception.Message, 500),
                stack = Redact(exception.StackTrace ?? "", 2_000),
                version = Application.ProductVersion.Split('+', 2)[0],
            };
            // The name is a millisecond UTC timestamp plus a GUID, so two issues in the same
            // millisecond still get distinct files.
            var path = Path.Combine(queue, $"{DateTime.UtcNow:yyyyMMddTHHmmssfff}-{Guid.NewGuid():N}.json");
            var temp = path + ".tmp";
            // The record is written under a .tmp name and then moved. A *.json listing therefore
            // only ever sees complete files.
            File.WriteAllText(temp, JsonSerializer.Serialize(item), new UTF8Encoding(false));
            File.Move(temp, path);
            // Keeps the 100 newest records by creation time. Each older one is deleted on its own,
            // and a failed delete is ignored.
            foreach (var stale in new DirectoryInfo(queue).GetFiles("*.json").OrderByDescending(x => x.CreationTimeUtc).Skip(100))
                try { stale.Delete(); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Keeps letters, digits, '-', '.' and '_', then truncates. For example, "Net Fail!" becomes
    /// "NetFail".
    /// </summary>
    private static string Safe(string value, int limit)
        => new(value.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_').Take(limit).ToArray());
    /// <summary>
    /// Replacements run before truncation, so the limit applies to the already-redacted text.
    /// </summary>
    private static string Redact(string value, int limit)
    {
        // A drive-letter path runs to the next line break or tab. In "Access to C:\x\a.txt denied"
        // everything from "C:" on becomes "[path]".
        value = Regex.Replace(value, @"[A-Za-z]:\\[^\r\n\t]+", "[path]");
        value = Regex.Replace(value, @"\b(?:\d{1,3}\.){3}\d{1,3}\b", "[ip]");
        value = Regex.Replace(value, @"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", "[email]", RegexOptions.IgnoreCase);
        return value.Length <= limit ? value : value[..limit];
    }

    private static void ApplyRetention()
    {
        // Deletes daily files whose last write is older than 30 days. Each file's failure is
        // ignored on its own.
        var cutoff = DateTime.UtcNow.AddDays(-30);
        foreach (var file in Directory.EnumerateFiles(Root, "ui-*.jsonl"))
        {
            try { if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file); } catch { }
        }
    }
}

internal sealed class UpdateChannelUnavailableException : InvalidOperationException
{
    internal UpdateChannelUnavailableException() : base("Signed in-app updates are not available yet. To test the current unsigned build, download it manually from https://updates.example/. Windows may show an Unknown publisher warning. In-app signature checks remain enabled.") { }
}

internal static class UpdateChannelStatus
{
    internal static void EnsureAvailable(System.Net.Http.HttpResponseMessage response)
    {
        // A 404 becomes the dedicated exception so callers can tell an absent channel from other
        // errors. Any other non-2xx status, including an unfollowed redirect, throws from
        // EnsureSuccessStatusCode.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) throw new UpdateChannelUnavailableException();
        response.EnsureSuccessStatusCode();
    }
}

internal static class UpdateChecker
{
    /// <summary>
    /// Redirects are disabled, so a 3xx answer is returned as-is and then rejected as non-success.
    /// One client is shared by all calls.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
    static UpdateChecker() { Http.DefaultRequestHeaders.UserAgent.ParseAdd("NorleZo/1.0"); }
    /// <summary>
    /// Returns null when there is no usable offer: the version is not newer, or the URL or hash has
    /// the wrong shape. Network, signature and parse failures throw instead.
    /// </summary>
    public static async Task<UpdateOffer?> CheckAsync(CancellationToken token, bool manual = false)
    {
        if (manual) return await CheckManualAsync(token);
        // The timestamp query plus the no-cache headers make each check fetch a fresh manifest.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"https://updates.example/update/windows.js?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
        request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        UpdateChannelStatus.EnsureAvailable(response);
        // A new random directory per call, together with FileMode.CreateNew, means an existing
        // file at that path makes the write throw.
        var dir = Path.Combine(Path.GetTempPath(), "NorleZo", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var manifestPath = Path.Combine(dir, "windows.js");
        try
        {
            // Read exactly one HTTP response; never follow a cross-origin redirect to a second file.
            using (var input = await response.Content.ReadAsStreamAsync(token))
            using (var output = new FileStream(manifestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await input.CopyToAsync(output, token);
            }
            // The Authenticode check runs on the downloaded file before any of its text is parsed.
            AuthenticodeVerifier.RequireTrustedPublisher(manifestPath);
            // Split the verified .js on the unmistakable block begin line.
            // No base64 marker, no length prefix, just text framing.
            var raw = await File.ReadAllTextAsync(manifestPath, token);
            // The JSON is everything before the appended signature block. If the marker is absent,
            // the manifest is rejected.
            var idx = raw.IndexOf("// SIG // Begin signature block", StringComparison.Ordinal);
            if (idx < 0) throw new InvalidDataException("The update manifest signature block is missing.");
            using var doc = JsonDocument.Parse(raw[..idx].Trim());
            var node = doc.RootElement;
            // For example, with an installed "1.4.0+abc", a manifest "1.4.0" yields null and
            // "1.4.1" yields an offer.
            if (!Version.TryParse(node.GetProperty("version").GetString(), out var v) || v <= InstalledVersion(Application.ProductVersion)) return null;
            var u = node.GetProperty("url").GetString() ?? "";
            // An empty or malformed URL makes the Uri constructor throw rather than return null.
            var uri = new Uri(u);
            if (uri.Scheme != "https" || uri.Host != "updates.example") return null;
            var sha = node.GetProperty("sha256").GetString() ?? "";
            // The hash must be exactly 64 hex characters, the length of a SHA-256 digest, in
            // either letter case.
            if (sha.Length != 64 || !sha.All(Uri.IsHexDigit)) return null;
            return new UpdateOffer(v, u, sha, node.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : "", false, 0L);
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    /// <summary>
    /// Reads at most 16 KiB of metadata, then leaves parsing and the version comparison to
    /// ManualUpdatePolicy.Parse.
    /// </summary>
    private static async Task<UpdateOffer?> CheckManualAsync(CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"https://updates.example/download/windows-manual.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
        request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        UpdateChannelStatus.EnsureAvailable(response);
        // A missing Content-Length compares as false here. In that case only the loop below
        // enforces the limit.
        if (response.Content.Headers.ContentLength > 16 * 1024)
            throw new InvalidDataException("Update metadata too large.");
        using var input = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            // The check comes before each write, so the buffer never exceeds 16,384 bytes even if
            // the header understated the size.
            if (output.Length + read > 16 * 1024) throw new InvalidDataException("Update metadata too large.");
            output.Write(buffer, 0, read);
        }
        return ManualUpdatePolicy.Parse(Encoding.UTF8.GetString(output.ToArray()), InstalledVersion(Application.ProductVersion));
    }
    /// <summary>
    /// Strips "+metadata" and then "-prerelease", so "2.1.0-beta+sha" parses as 2.1.0. Null or
    /// unparseable input gives 0.0.0.0.
    /// </summary>
    internal static Version InstalledVersion(string productVersion) =>
        Version.TryParse((productVersion ?? "").Split('+')[0].Split('-')[0], out var version)
            ? version
            : new Version(0, 0, 0, 0);

    /// <summary>
    /// Consent is checked first, then the origin, a bounded download, hash verification and a
    /// signature check, and finally the launch. The temp directory is left in place because the
    /// installer runs from it.
    /// </summary>
    public static async Task DownloadAndRunAsync(UpdateOffer offer, CancellationToken token, bool unsignedApproved = false)
    {
        ManualUpdatePolicy.RequireConsent(offer, unsignedApproved);
        var uri = new Uri(offer.Url);
        // This origin check is stricter than the one in CheckAsync: it also rejects non-default
        // ports and embedded user info.
        if (uri.Scheme != "https" || uri.Host != "updates.example" || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidDataException("Unexpected download origin.");
        var dir = Path.Combine(Path.GetTempPath(), "NorleZo", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"NorleZo-Setup-{offer.Version}.exe");
        // Stream the artifact directly to disk and bound it before any hash or
        // signature inspection can allocate or parse unbounded input.
        using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > ManualUpdatePolicy.MaximumInstallerBytes)
            throw new InvalidDataException("Update is too large.");
        using (var input = await response.Content.ReadAsStreamAsync(token))
        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[64 * 1024];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, token)) > 0)
            {
                total +=read;
                // The total is checked before writing, so the file never holds more than
                // MaximumInstallerBytes.
                if (total > ManualUpdatePolicy.MaximumInstallerBytes) throw new InvalidDataException("Update is too large.");
                await output.WriteAsync(buffer.AsMemory(0, read), token);
            }
        }
        // Verification starts only after the using block has closed the file, so its contents are
        // complete.
        await ManualUpdatePolicy.VerifyPayloadAsync(path, offer, token);
        // Authenticode is skipped only for offers marked Unsigned, which RequireConsent gated at
        // the start.
        if (!offer.Unsigned) AuthenticodeVerifier.RequireTrustedPublisher(path);
        // The installer starts through the shell, and the method returns without waiting for it.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}

internal sealed class UsbReceiverHealthMonitor
{
    internal static readonly UsbReceiverHealthMonitor Shared = new();
    /// <summary>
    /// Present means the device was last seen healthy (status OK and error code 0), not merely
    /// attached.
    /// </summary>
    private sealed class State { public bool Present; public DateTimeOffset StableSince; public DateTimeOffset LastChange; public int Transitions; public State(bool present, DateTimeOffset stable, DateTimeOffset change, int transitions) { Present = present; StableSince = stable; LastChange = change; Transitions = transitions; } }
    private readonly object _gate = new();
    private readonly Dictionary<string, State> _states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returned only until a query succeeds. The default _lastSample makes the first call always
    /// query.
    /// </summary>
    private UsbHealthSnapshot _latest = new(DateTimeOffset.MinValue, "not-observed", false, 0, []);
    private DateTimeOffset _lastSample;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);
    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, StringBuilder buffer, int bufferLen, uint flags);

    internal UsbHealthSnapshot Sample()
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            // _lastSample is set before the query, so even a failed attempt suppresses retries for
            // five seconds.
            if (now - _lastSample < TimeSpan.FromSeconds(5)) return _latest;
            _lastSample = now;
            var roles = ReadRoles();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var devices = new List<UsbReceiverDeviceHealth>();
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    @"SELECT Name,Manufacturer,PNPDeviceID,Status,ConfigManagerErrorCode,Service FROM Win32_PnPEntity WHERE Present = TRUE AND (PNPDeviceID LIKE 'USB\\VID_0BDA&PID_2838%' OR PNPDeviceID LIKE 'USB\\VID_0BDA&PID_2832%')");
                using var results = searcher.Get();
                foreach (ManagementObject item in results)
                {
                    using var owned = item;
                    var deviceId = $"{item["PNPDeviceID"]}";
                    // The last backslash segment is used as the serial for the role lookup, so
                    // "USB\X\ABC123" looks up "ABC123".
                    var hardware = deviceId.Split('\\').LastOrDefault() ?? "";
                    var product = $"{item["Name"]}".Trim();
                    var vendor = $"{item["Manufacturer"]}".Trim();
                    if (ReceiverDriverPolicy.HardwareKey(deviceId) is null) continue;
                    if ($"{item["Service"]}".Equals("usbccgp", StringComparison.OrdinalIgnoreCase)) continue;
                    // Error code 28 means no driver is installed. A missing value is read as 1,
                    // which counts as neither missing-driver nor healthy.
                    var driverMissing = Convert.ToUInt32(item["ConfigManagerErrorCode"] ?? 1) == 28;
                    var perfect = $"{item["Status"]}".Equals("OK", StringComparison.OrdinalIgnoreCase) &&
                    Convert.ToUInt32(item["ConfigManagerErrorCode"] ?? 1) == 0;
                    // Devices are identified by the first 12 lowercase hex characters of a SHA-256
                    // of the PnP ID. The raw ID never reaches the snapshot.
                    var id = Hash(deviceId);
                    var parentId = ParentHash(deviceId);
                    seen.Add(id);
                    // A first sighting starts with zero transitions. Each later health flip adds
                    // one, and becoming healthy restarts StableSince.
                    if (!_states.TryGetValue(id, out var state)) _states[id] = state = new State(perfect, now, now, 0);
                    else if (state.Present != perfect) { state.Present = perfect; state.LastChange = now; state.Transitions++; if (perfect) state.StableSince = now; }
                    devices.Add(new(id, Friendly(product), vendor, roles.GetValueOrDefault(hardware, "unknown"), perfect,
                        parentId, state.Transitions, state.LastChange, perfect ? (long)Math.Max(0, (now - state.StableSince).TotalSeconds) : 0,
                        driverMissing));
                }
            }
            // A failed query leaves the last snapshot and the device states as they were.
            catch { return _latest; }
            // Healthy devices missing from this query flip to not present and count a transition.
            // They do not appear in this snapshot's device list.
            foreach (var stale in _states.Where(x => !seen.Contains(x.Key) && x.Value.Present)) { stale.Value.Present = false; stale.Value.LastChange = now; stale.Value.Transitions++; }
            // The hub counts as shared when two or more healthy devices report the same non-empty
            // parent hash.
            bool shared = devices.Where(x => x.Present && x.HubId.Length > 0).GroupBy(x => x.HubId).Any(g => g.Count() > 1);
            int processes = ProcessCount("dump1090") + ProcessCount("dumpvdl2") + ProcessCount("dump978");
            // The first matching case wins. For example, two healthy devices stable for 300 s with
            // no recent transitions but one decoder process give "observing".
            string assessment = devices.Count == 0 ? "no-receivers"
                : devices.Any(x => x.DriverMissing) ? "driver-missing"
                : devices.Any(x => !x.Present || (x.Transitions > 0 && now - x.LastChangeUtc < TimeSpan.FromMinutes(10))) ? "unstable"
                : !devices.All(x => x.StableSeconds >= 120) || processes < devices.Count(x => x.Present)
                    ? "observing" : "stable-under-load";
            // _latest changes only when a query succeeds.
            return _latest = new(now, assessment, shared, processes, [.. devices]);
        }
    }
    internal string Describe()
    {
        var s = Sample();
        // "hh" shows only the hours part, so 90,000 seconds (25 h) prints as 01:00:00.
        var rows = string.Join("; ", s.Devices.Select(x => $"{x.Product} [{x.Role}] {(x.Present ? $"stable {TimeSpan.FromSeconds(x.StableSeconds):hh\\:mm\\:ss}" : x.DriverMissing ? "driver missing (code 28)" : "device not ready")} · {x.Transitions} transitions"));
        return $"USB receiver power proxy: {s.Assessment} · {(s.SharedHub ? "receivers share one USB hub" : "separate/unknown hub paths")} · {s.DecoderProcesses} decoder processes{Environment.NewLine}{rows}";
    }
    private static Dictionary<string, string> ReadRoles()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A missing or malformed file leaves the map empty, so every device's role becomes
        // "unknown".
        try { using var doc = JsonDocument.Parse(File.ReadAllText(@"C:\ProgramData\ADSBiq\receivers.json"));
            foreach (var item in doc.RootElement.GetProperty("receivers").EnumerateArray())
            {
                var serial = item.TryGetProperty("serial", out var s) ? s.GetString() ?? "" : "";
                var role = item.TryGetProperty("role", out var r) ? r.GetString() ?? "unknown" : "unknown";
                // Entries without a serial are skipped, and a repeated serial keeps its last role.
                if (serial.Length > 0) result[serial] = role;
            }
        } catch { }
        return result;
    }
    /// <summary>
    /// Any failure while enumerating processes counts as zero.
    /// </summary>
    private static int ProcessCount(string name) { try { return Process.GetProcessesByName(name).Length; } catch { return 0; } }
    /// <summary>
    /// Two known product-name substrings map to display labels, and a blank name gets a generic
    /// label. Other names pass through unchanged.
    /// </summary>
    private static string Friendly(string x) => x.Contains("NESDR SMArt v5", StringComparison.OrdinalIgnoreCase) ? "Nooelec NESDR SMArt v5 — black, rainbow lettering" : x.Contains("ADSB_1090", StringComparison.OrdinalIgnoreCase) ? "AirNav ADS-B 1090 filtered receiver — bright green" : string.IsNullOrWhiteSpace(x) ? "RTL-SDR receiver" : x;
    private static string Hash(string x) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(x)))[..12].ToLowerInvariant();
    private static string ParentHash(string id)
    {
        try
        {
            // Any nonzero configuration-manager result yields an empty hash, which the shared-hub
            // check ignores.
            if (CM_Locate_DevNodeW(out var node, id, 0) != 0 || CM_Get_Parent(out var parent, node, 0) != 0) return "";
            var buffer = new StringBuilder(512);
            return CM_Get_Device_IDW(parent, buffer, buffer.Capacity, 0) == 0 ? Hash(buffer.ToString()) : "";
        }
        catch { return ""; }
    }
}
