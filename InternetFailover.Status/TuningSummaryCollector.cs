/*
 * Gathers one sample per Add call from ADS-B and Beast snapshots and, once five minutes have
 * passed since the window started, turns them into a JSON summary in Flush. The summary holds
 * percentile distributions, decode counts, a readiness flag and a health score, plus metadata read
 * from the location and agent files, WMI, the receivers file and the shared USB health monitor.
 * Each summary is appended to a monthly JSONL file under the app root and also spooled as a queued
 * envelope when a device id file is present. Add and Flush share _samples and _started, and
 * _started only moves forward when a summary is actually written.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InternetFailover.Core;

namespace InternetFailover.Status;

/// <summary>
/// Produces one aggregate comparison for five monitored minutes.
/// It changes no gain or configuration: it only observes the currently running
/// conditions plus trial metadata from the agent.
/// </summary>
internal sealed class TuningSummaryCollector
{
    private static readonly string Root = AppPaths.Root;
    private static readonly string LocationPath = AppPaths.ReceiverLocation;
    private const string AgentPath = @"C:\ProgramData\WelmeRen\agent.json";
    /// <summary>
    /// Grows on every Add and is emptied only by a Flush that goes on to emit a summary.
    /// </summary>
    private readonly List<Sample> _samples = new();
    /// <summary>
    /// Start of the current window; after each emitted summary it becomes that summary's completion
    /// time, so windows follow one another without gaps.
    /// </summary>
    private DateTimeOffset _started = DateTimeOffset.UtcNow;
    /// <summary>
    /// Set once when the collector is created and used only to work out how much warmup to discard.
    /// </summary>
    private readonly DateTimeOffset _processStarted = DateTimeOffset.UtcNow;

    /// <summary>
    /// One observation per Add; Directions is a fresh array, so later changes to the snapshot's
    /// bearing ranges do not alter stored samples.
    /// </summary>
    private sealed record Sample(DateTimeOffset At, bool Connected, double Rate, int Aircraft, double? Signal,
        double? Range, int Eligible, int Matched, double? Opportunity, double[] Directions, string ReceiverId);
    private sealed record Distribution(double? P10, double? Median, double? P90, double? P95, double? Maximum);
    private sealed record ReceiverLocation(double? Latitude, double? Longitude, double HeightFeet, string HeightSource);
    private sealed record Hardware(string ReceiverFamily, string DriverProvider, string DriverVersion,
        string DecoderVersion, string GainMode, string GainValue, string InstallSource, string TrialPhase);
    private sealed record ReceiverLinkage(string? DeviceId, object[] Receivers);

    /// <summary>
    /// Stamps the sample with the current UTC time and tries a flush when the window has lasted
    /// five minutes. Every later call retries the flush until one succeeds, because a short window
    /// does not reset _started.
    /// </summary>
    internal void Add(AdsbSnapshot adsb, BeastSnapshot beast, int eligible, int matched,
        double? opportunity, double? lat, double? lon, string receiverId)
    {
        _samples.Add(new(DateTimeOffset.UtcNow, adsb.Connected, adsb.MessagesPerSecond, adsb.AircraftCount,
            beast.SignalPercent, adsb.MaxRangeNm, eligible, matched, opportunity, adsb.RangeByBearingNm.ToArray(), receiverId));
        if (DateTimeOffset.UtcNow - _started >= TimeSpan.FromMinutes(5)) Flush(lat, lon);
    }

    internal void Flush(double? lat, double? lon)
    {
        // With fewer than 30 samples nothing is cleared and _started is kept, so the samples carry
        // over into the next attempt.
        if (_samples.Count < 30) return;
        var window = _samples.ToArray(); _samples.Clear();
        var at = DateTimeOffset.UtcNow;
        // Coordinates passed in take priority, and the location file only fills missing ones; the
        // resolved pair then replaces the parameters for everything below.
        var location = ResolveLocation(lat, lon);
        (lat, lon) = (location.Latitude, location.Longitude);
        var hardware = ReadHardware();
        var linkage = ReadReceiverLinkage();
        var usbHealth = UsbReceiverHealthMonitor.Shared.Sample();
        // The first two minutes after this process started are warmup and are discarded,
        // while always leaving at least 30 samples for the summary. The clock is local to
        // this process.
        var warmup = TimeSpan.FromMinutes(2) - (window[0].At - _processStarted);
        // The skip count treats each warmup second as one row. For example, if the first sample
        // came 30 s after process start, warmup is 90 s; with 100 samples, min(90, 100 - 30) skips
        // 70 rows and leaves 30. A first sample taken more than two minutes after start gives a
        // negative warmup, which is clamped to 0.
        var warmupSeconds = (int)Math.Clamp(warmup.TotalSeconds, 0, 120);
        var rows = window.Skip(Math.Min(warmupSeconds, Math.Max(0, window.Length - 30))).ToArray();
        // rows always holds at least 30 entries here, so these percentages never divide by zero.
        var connectedPercent = Round(100.0 * rows.Count(x => x.Connected) / rows.Length);
        var rate = Values(rows.Select(x => (double?)x.Rate));
        var aircraft = Values(rows.Select(x => (double?)x.Aircraft));
        var signal = Values(rows.Select(x => x.Signal));
        var range = Values(rows.Select(x => x.Range));
        var opportunity = Values(rows.Select(x => x.Opportunity));
        var eligibleDecodes = rows.Sum(x => x.Eligible);
        var matchedDecodes = rows.Sum(x => x.Matched);
        // A null Signal compares false, so samples without a signal reading never count as
        // saturated.
        var saturationPercent = Round(100.0 * rows.Count(x => x.Signal >= 98) / rows.Length);
        // Only a window with enough samples, healthy connectivity, enough eligible decodes
        // and a measured uplink opportunity counts as comparison evidence.
        var ready = rows.Length >= 120 && connectedPercent >= 90 && eligibleDecodes >= 300 && opportunity.Median is not null;
        // Rounds to one decimal, so 51.4772 becomes "51.5"; this coarse form feeds the profile
        // hash and coarseLocation.
        var roundedLocation = lat is null || lon is null ? "unknown" : $"{Math.Round(lat.Value, 1):0.0},{Math.Round(lon.Value, 1):0.0}";
        var receiverId = rows.LastOrDefault()?.ReceiverId ?? "unknown";
        // The same rounded location, receiver, receiver family, gain and decoder version always
        // give the same 16-character id, and a change in any of them gives a new one.
        var profileId = Hash($"{roundedLocation}|{receiverId}|{hardware.ReceiverFamily}|{hardware.GainValue}|{hardware.DecoderVersion}");
        // Example: opportunity median 80, signal median 50 and range P90 60 give 52 + 10 + 0.15 ×
        // min(100, 120) = 67, clamped to 0–100. A missing signal or range counts as 0, but a
        // missing opportunity makes the score null.
        var healthScore = opportunity.Median is null ? null :
            (double?)Round(Math.Clamp(0.65 * opportunity.Median.Value + 0.2 * (signal.Median ?? 0) + 0.15 * Math.Min(100, (range.P90 ?? 0) * 2), 0, 100));
        // utcHalfHour numbers the half-hours of the day from 0 to 47, so 14:45 UTC gives 29. For
        // each of the 36 bearings, a sample whose Directions array is too short contributes null,
        // and Percentile drops it.
        var payload = new {
            schema = 2,
            startedAt = _started, completedAt = at, samples = window.Length, comparisonSamples = rows.Length,
            warmupDiscardedSeconds = warmupSeconds, agent = hardware.InstallSource,
            monitor = UpdateChecker.InstalledVersion(System.Windows.Forms.Application.ProductVersion).ToString(3),
            receiverFamily = hardware.ReceiverFamily, driver = hardware.DriverProvider, driverVersion = hardware.DriverVersion,
            decoderVersion = hardware.DecoderVersion, usbDeviceId = linkage.DeviceId, receiverId, receivers = linkage.Receivers,
            usbHealth,
            gainMode = hardware.GainMode, gainValue = hardware.GainValue, receptionProfileId = profileId, trialPhase = hardware.TrialPhase,
            receiverLocation = lat is null || lon is null ? null : new { latitude = lat.Value, longitude = lon.Value, height = location.HeightFeet, heightSource = location.HeightSource },
            coarseLocation = lat is null || lon is null ? null : new { latitude = Math.Round(lat.Value, 1), longitude = Math.Round(lon.Value, 1) },
            utcWeekday = at.UtcDateTime.DayOfWeek.ToString(), utcHalfHour = at.UtcDateTime.Hour*2 + (at.Minute >= 30 ? 1 : 0),
            rangeReferenceNm = 50, rangeCeilingNm = 150,
            connectedPercent, messageRate = rate, aircraftCount = aircraft, signal, rangeP90Nm = range,
            uplinkOpportunity = opportunity, eligibleDecodes, matchedDecodes, saturationPercent,
            rangeByBearingP90Nm = Enumerable.Range(0,36).Select(i => Percentile(rows.Select(x => i < x.Directions.Length ? (double?)x.Directions[i] : null), 0.9)).ToArray(),
            comparisonReady = ready, receptionHealthScore = healthScore,
            matchingRule = "compare only the same receiver/location, UTC weekday/half-hour traffic context, and windows marked comparisonReady",
            privacyClass = "five-minute aggregate; USB health uses hashed receiver/hub keys and excludes USB serials, raw device paths, aircraft identifiers, frames, street address, and hostname"
        };
        // Both writers swallow their own errors, so _started advances even if neither write
        // succeeds.
        WriteLocal(payload, at); Spool(payload, at); _started = at;
    }

    /// <summary>
    /// Because of the ?? operator, the file's latitude and longitude are read only when the caller
    /// passed null. Any failure, such as a missing file, bad JSON or a missing needed key, returns
    /// the caller's values with a 6 ft height and source "default".
    /// </summary>
    private static ReceiverLocation ResolveLocation(double? lat, double? lon)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(LocationPath));
            var root = doc.RootElement;
            var resolvedLat = lat ?? root.GetProperty("latitude").GetDouble();
            var resolvedLon = lon ?? root.GetProperty("longitude").GetDouble();
            double height = root.TryGetProperty("antennaHeightAglFeet", out var h) && h.TryGetDouble(out var parsed) ? parsed : 6;
            var source = root.TryGetProperty("antennaHeightSource", out var s) ? s.GetString() ?? "default" : "default";
            return new(resolvedLat, resolvedLon, height, source);
        }
        catch { return new(lat, lon, 6, "default"); }
    }

    /// <summary>
    /// Every field starts at a default and is overwritten only by what each step manages to read; a
    /// failure in one step leaves that step's fields at their defaults.
    /// </summary>
    private static Hardware ReadHardware()
    {
        string receiver = "unknown RTL-SDR", provider = "unknown", driverVersion = "unknown", gain = "unknown";
        string source = "norlezo", phase = "observational";
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT DeviceName,DriverProviderName,DriverVersion FROM Win32_PnPSignedDriver WHERE DeviceID LIKE 'USB\\\\VID_0BDA&PID_2838%'");
            // Only the first matching driver row is used; break stops at it.
            foreach (System.Management.ManagementObject row in searcher.Get())
            {
                receiver = $"{row["DeviceName"]}".Trim();
                provider = $"{row["DriverProviderName"]}".Trim();
                driverVersion = $"{row["DriverVersion"]}".Trim(); break;
            }
        } catch {}
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(AgentPath));
            var r = doc.RootElement;
            // "adsb_gain" wins over "gain". A non-string value makes GetString throw, which ends
            // the block and leaves the later keys at their defaults.
            if (r.TryGetProperty("adsb_gain", out var g)) gain = g.GetString() ?? gain;
            else if (r.TryGetProperty("gain", out var legacy)) gain = legacy.GetString() ?? gain;
            if (r.TryGetProperty("install_source", out var s)) source = s.GetString() ?? source;
            if (r.TryGetProperty("tuning_trial_phase", out var p)) phase = p.GetString() ?? phase;
        } catch {}
        // The agent executable's version is preferred; the decoder executable is checked only when
        // that lookup yields "unknown".
        var decoder = VersionOf(@"C:\Program Files\WelmeRen\welmeren-feed-agent.exe");
        if (decoder == "unknown") decoder = VersionOf(@"C:\Program Files\WelmeRen\decoders\dump1090.exe");
        // "-10" or "auto" map to automatic, a numeric value such as "49.6" maps to fixed, and an
        // unread gain stays unknown.
        var mode = gain is "-10" or "auto" ? "automatic" : gain == "unknown" ? "unknown" : "fixed";
        return new(receiver, provider, driverVersion, decoder, mode, gain, source, phase);
    }

    private static ReceiverLinkage ReadReceiverLinkage()
    {
        string? deviceId = null; var receivers = new List<object>();
        try
        {
            // A missing file or key leaves deviceId null, and the receivers file is still read.
            using (var doc = JsonDocument.Parse(File.ReadAllText(AgentPath)))
                if (doc.RootElement.TryGetProperty("device_id", out var d)) deviceId = d.GetString();
        } catch {}
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(@"C:\ProgramData\WelmeRen\receivers.json"));
            // Entries without a receiverId are skipped. A non-integer port makes GetInt32 throw,
            // which stops the loop but keeps the entries already added.
            foreach (var r in doc.RootElement.GetProperty("receivers").EnumerateArray())
            {
                string role = r.TryGetProperty("role", out var roleValue) ? roleValue.GetString() ?? "unknown" : "unknown";
                string id = r.TryGetProperty("receiverId", out var idValue) ? idValue.GetString() ?? "" : "";
                int sbs = r.TryGetProperty("sbsPort", out var sbsValue) ? sbsValue.GetInt32() : 0;
                int beast = r.TryGetProperty("beastPort", out var beastValue) ? beastValue.GetInt32() : 0;
                int vdl2 = r.TryGetProperty("vdl2Port", out var vdl2Value) ? vdl2Value.GetInt32() : 0;
                if (id.Length > 0) receivers.Add(new { receiverId = id, role, sbsPort = sbs, beastPort = beast, vdl2Port = vdl2 });
            }
        } catch {}
        return new(deviceId, receivers.ToArray());
    }

    /// <summary>
    /// Falls back from product version to file version to a last-write date stamp. A missing file
    /// makes GetVersionInfo throw, which yields "unknown".
    /// </summary>
    private static string VersionOf(string path) { try
    {
        var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
        return v.ProductVersion ?? v.FileVersion ?? $"modified-{File.GetLastWriteTimeUtc(path):yyyyMMdd}";
    } catch { return "unknown"; } }
    /// <summary>
    /// Keeps the first 16 hex characters of the SHA-256 digest, which is 8 bytes, in lower case.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0,16).ToLowerInvariant();
    private static Distribution Values(IEnumerable<double?> values) =>
        new(Percentile(values,0.10), Percentile(values,0.50), Percentile(values,0.90), Percentile(values,0.95), Percentile(values,1));
    /// <summary>
    /// Uses linear interpolation between ranks after dropping nulls and non-finite values. Example:
    /// for [10, 20, 30, 40] with p = 0.9, rank is 2.7, giving 30 + 10 × 0.7 = 37. An empty input
    /// yields null, and p = 1 gives the maximum.
    /// </summary>
    private static double? Percentile(IEnumerable<double?> values, double p)
    {
        var ordered = values.Where(x=>x is not null && double.IsFinite(x.Value)).Select(x=>x!.Value).Order().ToArray();
        if (ordered.Length == 0) return null;
        double rank = (ordered.Length - 1) * p; int lo = (int)Math.Floor(rank), hi=(int)Math.Ceiling(rank);
        return Round(ordered[lo] + (ordered[hi]-ordered[lo])*(rank-lo));
    }
    private static double Round(double x) => Math.Round(x, 2);

    /// <summary>
    /// The file name takes its year and month from the summary's completion time. Afterwards, any
    /// summaries file not written to for 30 days is deleted; the file just appended to is never
    /// deleted.
    /// </summary>
    private static void WriteLocal(object payload, DateTimeOffset at)
    {
        try { var dir = Path.Combine(Root, "tuning"); Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, $"summaries-{at:yyyy-MM}.jsonl"), JsonSerializer.Serialize(payload) + Environment.NewLine, new UTF8Encoding(false));
            foreach (var f in new DirectoryInfo(dir).GetFiles("summaries-*.jsonl").Where(x=>x.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-30))) f.Delete(); }
        catch {}
    }
    private static void Spool(object payload, DateTimeOffset at)
    {
        try {
            var devicePath = AppPaths.DeviceId;
            if (!File.Exists(devicePath)) return;
            // A spool is written only when the trimmed id is 16 to 64 characters long; otherwise
            // the summary stays local only.
            var device = File.ReadAllText(devicePath).Trim(); if (device.Length < 16 || device.Length > 64) return;
            var dir = Path.Combine(AppPaths.Queue, "pending"); Directory.CreateDirectory(dir);
            // The name begins with the capture time to the millisecond, so names sort by time, and
            // the GUID keeps names unique within the same millisecond.
            var id = Guid.NewGuid().ToString("N"); var file = Path.Combine(dir, $"{at.UtcDateTime:yyyyMMddTHHmmssfff}-{id}.json");
            var tmp = file + ".tmp";
            var envelope = new { schemaVersion=1, eventId=id, deviceId=device, siteId="unconfigured-site", capturedAtUtc=at.UtcDateTime, type="adsb-tuning-summary", payload };
            // Writing to .tmp first and then moving means the .json name appears only once its
            // content is complete.
            File.WriteAllText(tmp, JsonSerializer.Serialize(envelope), new UTF8Encoding(false)); File.Move(tmp, file);
        } catch {}
    }
}
