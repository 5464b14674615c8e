/*
 * Queues selected monitor events as JSON files on disk and later uploads them, gzip-compressed, to
 * a configured collector with a bearer token. Enqueue writes each eligible event into the pending
 * folder through a temporary file, then trims the oldest files to keep the queue under its size
 * cap. PumpAsync, called repeatedly, creates or reads the token and registers the device until
 * that succeeds. It then sends up to 20 of the oldest files per call, deleting each one the
 * collector accepts. A shared failure counter and next-attempt time hold back both registration
 * and upload after errors.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.IO.Compression;
using System.IO;

namespace InternetFailover.Monitor;

internal sealed class SummaryUploader : IDisposable
{
    /// <summary>
    /// Only events named here are queued, matched without regard to case; Enqueue drops any other
    /// name without a trace.
    /// </summary>
    private static readonly HashSet<string> Eligible = new(StringComparer.OrdinalIgnoreCase)
    {
        "vantage-beacon","primary-outage-start","primary-outage-end","both-paths-down-start","both-paths-down-end",
        "route-change-request","route-change-verified","fatal","startup","shutdown",
        "environment-inventory","endpoint-health-summary","update-check","adsb-tuning-summary",
        "client-diagnostic","receiver-health","installation-diagnostic","equipment-observation"
    };
    private readonly FailoverConfig _config;
    private readonly string _pending;
    private readonly string _deviceId;
    private readonly HttpClient _http = new();
    private DateTimeOffset _nextAttempt;
    private int _failureCount;

    public SummaryUploader(FailoverConfig config)
    {
        _config = config;
        var queue = Path.Combine(config.DataDirectory, "queue");
        _pending = Path.Combine(queue, "pending");
        Directory.CreateDirectory(_pending);
        var identity = Path.Combine(config.DataDirectory, "identity", "device-id.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(identity)!);
        // The id is made once as a 32-character hex GUID and reused on later runs; Trim strips
        // surrounding whitespace so a trailing newline in the file does not change the id.
        if (!File.Exists(identity)) File.WriteAllText(identity, Guid.NewGuid().ToString("N"));
        _deviceId = File.ReadAllText(identity).Trim();
        _http.Timeout = TimeSpan.FromSeconds(config.UploadTimeoutSeconds);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("NorleZo/1.0");
    }

    public void Enqueue(string eventName, object data, DateTimeOffset observedAt)
    {
        // With no endpoint configured nothing is written, so the queue does not grow while uploads
        // are off.
        if (string.IsNullOrWhiteSpace(_config.UploadEndpoint) || !Eligible.Contains(eventName))
        {
            return;
        }
        var payload = new
        {
            schema = 1,
            eventId = Guid.NewGuid().ToString("N"),
            deviceId = _deviceId,
            siteId = _config.SiteId,
            observedAtUtc = observedAt.UtcDateTime,
            eventCode = eventName,
            data
        };
        // Names begin with the UTC observed time down to milliseconds, so sorting names gives
        // observation order; the GUID suffix keeps two events from the same millisecond apart.
        var name = $"{observedAt.UtcDateTime:yyyyMMddTHHmmssfff}-{Guid.NewGuid():N}.json";
        var path = Path.Combine(_pending, name);
        // Writing to a .tmp name and then moving it means the pump and the cap check, which list
        // only *.json, never see a half-written file.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(payload), new System.Text.UTF8Encoding(false));
        File.Move(temporary, path);
        EnforceQueueCap();
    }

    public async Task PumpAsync(CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(_config.UploadEndpoint) || DateTimeOffset.UtcNow < _nextAttempt)
        {
            return;
        }
        if (!File.Exists(_config.UploadTokenPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_config.UploadTokenPath)!);
            // A missing token is made from 48 random bytes as URL-safe Base64 without padding,
            // which comes to 64 characters.
            await File.WriteAllTextAsync(_config.UploadTokenPath, Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)).TrimEnd('=').Replace('+', '-').Replace('/', '_'), new System.Text.UTF8Encoding(false), token);
        }
        var bearer = (await File.ReadAllTextAsync(_config.UploadTokenPath, token)).Trim();
        // A token under 32 characters, such as an emptied file, ends the pump without backoff, so
        // it is checked again on the next call.
        if (bearer.Length < 32) return;
        var registered = Path.Combine(Path.GetDirectoryName(_config.UploadTokenPath)!, "registered.ok");
        // Registration is tried on each pump until it succeeds. Only then does the marker file get
        // written, and without it no events are uploaded. A refused registration is tried again on
        // the next pump; one that fails on the network or times out waits out the backoff first.
        if (!File.Exists(registered))
        {
            var registration = new Uri(new Uri(_config.UploadEndpoint), "register");
            using var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(new { deviceId=_deviceId, siteId=_config.SiteId, token=bearer }), System.Text.Encoding.UTF8, "application/json");
            try
            {
                using var result = await _http.PostAsync(registration, content, token);
                if (!result.IsSuccessStatusCode) return;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch
            {
                BackOff();
                return;
            }
            await File.WriteAllTextAsync(registered, DateTimeOffset.UtcNow.ToString("O"), token);
        }
        // Each pass handles at most the 20 lowest-named files, which are the oldest observations.
        foreach (var file in Directory.EnumerateFiles(_pending, "*.json").OrderBy(x => x).Take(20))
        {
            try
            {
                var rawBytes = await File.ReadAllBytesAsync(file, token);
                using var buffer = new MemoryStream();
                await using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
                {
                    await gzip.WriteAsync(rawBytes, token);
                }
                using var request = new HttpRequestMessage(HttpMethod.Post, _config.UploadEndpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                request.Content = new ByteArrayContent(buffer.ToArray());
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                request.Content.Headers.ContentEncoding.Add("gzip");
                using var response = await _http.SendAsync(request, token);
                // Status codes 200 to 202 and 409 all delete the file; any other status is thrown
                // so it takes the backoff path.
                if ((int)response.StatusCode is >= 200 and <= 202 or 409) File.Delete(file);
                else throw new HttpRequestException($"Collector returned HTTP {(int)response.StatusCode}");
                // A success resets the counter, so the next failure waits only 2 seconds.
                _failureCount = 0;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch
            {
                // One failure ends the pass and leaves later files queued.
                BackOff();
                return;
            }
        }
    }

    private void BackOff()
    {
        // The count stops at 8, so the delay runs 2, 4, 8 up to 256 seconds; the 300-second
        // ceiling is never reached.
        _failureCount = Math.Min(_failureCount + 1, 8);
        _nextAttempt = DateTimeOffset.UtcNow.AddSeconds(Math.Min(300, Math.Pow(2, _failureCount)));
    }

    private void EnforceQueueCap()
    {
        // Multiplying by 1024L makes the product a long; a 50-megabyte cap gives 52,428,800 bytes.
        var maxBytes = _config.UploadQueueMaxMegabytes * 1024L * 1024L;
        var files = new DirectoryInfo(_pending).GetFiles("*.json").OrderBy(x => x.Name).ToList();
        var total = files.Sum(x => x.Length);
        // Files are deleted from the oldest name upward until the total fits, so the newest events
        // remain; a newly written file larger than the whole cap is deleted too.
        foreach (var file in files)
        {
            if (total <= maxBytes) break;
            total -= file.Length;
            file.Delete();
        }
    }

    public void Dispose() => _http.Dispose();
}
