/*
 * Looks up the network owner of the public exit address (ASN, organization and country) from a
 * public IP information service and caches the result for the whole process. Successful results
 * are reused for 24 hours and failed ones for 1 hour, and the gate lets only one request run at a
 * time.
 */
using InternetFailover.Core;

namespace InternetFailover.Monitor;

/// <summary>Discloses who supplies public exit addressing without disabling any measurement.</summary>
internal static class IspAttributionCollector
{
    private const int MaximumBytes = 16 * 1024;
    /// <summary>
    /// Callers that arrive during a fetch wait here and then take its result.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static Result? _cached;
    private static DateTimeOffset _cachedAt;

    internal sealed record Result(int? Asn, string? Organization, string? CountryCode, string Source, string? Error);

    public static async Task<Result> ReadAsync(TimeSpan timeout, CancellationToken token)
    {
        // This check runs without the gate and is repeated under it, so waiters reuse a fetch that
        // finished before they entered.
        if (_cached is not null && DateTimeOffset.UtcNow - _cachedAt < TimeSpan.FromHours(_cached.Error is null ? 24 : 1))
            return _cached;
        await Gate.WaitAsync(token);
        try
        {
            if (_cached is not null && DateTimeOffset.UtcNow - _cachedAt < TimeSpan.FromHours(_cached.Error is null ? 24 : 1))
                return _cached;
            _cached = await ReadUncachedAsync(timeout, token);
            _cachedAt = DateTimeOffset.UtcNow;
            return _cached;
        }
        finally { Gate.Release(); }
    }

    private static async Task<Result> ReadUncachedAsync(TimeSpan timeout, CancellationToken token)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(timeout);
        // Redirects are not followed and pooled connections are not reused; ConnectTimeout limits
        // connection setup to the same budget.
        using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = timeout, PooledConnectionLifetime = TimeSpan.Zero };
        // The client's own timeout is turned off, so the linked source alone decides when the
        // request ends.
        using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("InternetHealthIQ-Topology/1.0");
        try
        {
            using var response = await client.GetAsync("https://ipinfo.io/json", HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
                return new(null, null, null, "ipinfo", $"HTTP {(int)response.StatusCode}");
            if (response.Content.Headers.ContentLength > MaximumBytes)
                return new(null, null, null, "ipinfo", "response too large");
            // Never stream the network body into a deserializer. Count bytes before
            // parsing so a lying Content-Length or chunked response cannot grow RAM.
            await using var input = await response.Content.ReadAsStreamAsync(cts.Token);
            using var output = new MemoryStream();
            byte[] buffer = new byte[4096];
            while (output.Length < MaximumBytes)
            {
                // Each read asks only for the bytes left under the cap: after four full 4096-byte
                // reads the stream holds 16384 bytes and the loop stops, so a longer body is cut
                // off there.
                int read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, MaximumBytes - output.Length)), cts.Token);
                if (read == 0) break;
                output.Write(buffer, 0, read);
            }
            var parsed = IspAttributionParser.ParseIpInfo(output.ToArray());
            // The error is set only when neither ASN nor organization was parsed, so a country
            // alone still counts as unavailable.
            return new(parsed.Asn, parsed.Organization, parsed.CountryCode, "ipinfo-public-exit", parsed.Asn is null && parsed.Organization is null ? "attribution unavailable" : null);
        }
        catch (Exception ex) when (!token.IsCancellationRequested && ex is HttpRequestException or IOException or OperationCanceledException or System.Text.Json.JsonException)
        {
            // The timeout's cancellation is reported as a timeout; the caller's own cancellation
            // goes up to the caller, so nothing is cached for it.
            return new(null, null, null, "ipinfo", ex is OperationCanceledException ? "timeout" : ex.GetType().Name);
        }
    }
}
