/*
 * Fetches aircraft near a position from a web service and turns the JSON reply into a snapshot.
 * Each fetch first calls RegisterAsync, which reads the bearer token and device id from files and
 * posts a registration only until a marker file exists. FetchAsync sends both values as headers
 * and keeps only aircraft with a six-character hex id and numeric latitude and longitude. Any
 * failure except cancellation by the caller's token becomes an empty snapshot whose Error holds a
 * short reason.
 */
using InternetFailover.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace InternetFailover.Status;

/// <summary>
/// ReceivedAt is the local clock at parse time, while SourceNow is the service's own "now".
/// </summary>
internal sealed record NearbyAircraftSnapshot(DateTimeOffset ReceivedAt, DateTimeOffset SourceNow, string[] Sources, AircraftPosition[] Aircraft, string? Error)
{
    /// <summary>
    /// MinValue timestamps mark a snapshot that holds no data.
    /// </summary>
    public static NearbyAircraftSnapshot Empty(string? error = null) => new(DateTimeOffset.MinValue, DateTimeOffset.MinValue, [], [], error);
}

internal sealed class NearbyAircraftClient : IDisposable
{
    /// <summary>
    /// A request that hits this five-second timeout fails while the caller's token is still live,
    /// so FetchAsync reports it as an error and does not rethrow.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    public NearbyAircraftClient() => _http.DefaultRequestHeaders.UserAgent.ParseAdd("InternetHealthIQ/0.2.23");

    /// <summary>
    /// The device's bearer token and id, registered once with the service; Error says why not when
    /// the identity files are missing or the registration was refused.
    /// </summary>
    internal static async Task<(string Bearer, string Device, string? Error)> RegisterAsync(HttpClient http, CancellationToken token)
    {
        string tokenPath = AppPaths.UploadToken;
        string devicePath = AppPaths.DeviceId;
        // With either file missing, no network call is made.
        if (!File.Exists(tokenPath) || !File.Exists(devicePath))
        {
            return ("", "", "waiting for secure registration");
        }

        string bearer = (await File.ReadAllTextAsync(tokenPath, token)).Trim();
        string device = (await File.ReadAllTextAsync(devicePath, token)).Trim();
        string registered = AppPaths.Registered;
        // The marker is written only after a successful POST, so a refused registration is retried
        // on the next fetch.
        if (!File.Exists(registered))
        {
            using StringContent body = new(JsonSerializer.Serialize(new { device_id = device, platform = "desktop", token = bearer }), Encoding.UTF8, "application/json");
            using HttpResponseMessage registration = await http.PostAsync("https://service.example/api/v1/register", body, token);
            if (!registration.IsSuccessStatusCode)
            {
                return ("", "", $"registration HTTP {(int)registration.StatusCode}");
            }

            // Only the marker's existence is checked later; its timestamp content is
            // informational.
            await File.WriteAllTextAsync(registered, DateTimeOffset.UtcNow.ToString("O"), token);
        }
        return (bearer, device, null);
    }

    public async Task<NearbyAircraftSnapshot> FetchAsync(double lat, double lon, CancellationToken token)
    {
        try
        {
            var (bearer, device, error) = await RegisterAsync(_http, token);
            if (error is not null)
            {
                return NearbyAircraftSnapshot.Empty(error);
            }

            // Invariant culture keeps '.' as the decimal point, and the format keeps at most six
            // decimals without trailing zeros, so 51.5000001 becomes "51.5".
            string latText = lat.ToString("0.######", CultureInfo.InvariantCulture);
            string lonText = lon.ToString("0.######", CultureInfo.InvariantCulture);
            using HttpRequestMessage request = new(HttpMethod.Get, $"https://service.example/api/v1/aircraft/nearby?lat={latText}&lon={lonText}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            request.Headers.Add("X-Device-ID", device);
            using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode)
            {
                return NearbyAircraftSnapshot.Empty($"HTTP {(int)response.StatusCode}");
            }

            using Stream stream = await response.Content.ReadAsStreamAsync(token);
            using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: token);
            JsonElement root = document.RootElement;
            // "now" is in Unix seconds and may be fractional; without it the local clock stands
            // in.
            double now = root.TryGetProperty("now", out JsonElement nowElement)
                ? nowElement.GetDouble()
                : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Seconds become milliseconds, so 12.5 becomes 12500 ms.
            DateTimeOffset sourceNow = DateTimeOffset.FromUnixTimeMilliseconds((long)(now * 1000));
            // Null or empty source names are dropped.
            string[] sources = root.TryGetProperty("sources", out JsonElement sourceElement)
                ? sourceElement.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray()
                : [];
            List<AircraftPosition> aircraft = [];
            if (root.TryGetProperty("ac", out JsonElement items))
            {
                foreach (JsonElement item in items.EnumerateArray())
                {
                    // Ids are trimmed and uppercased before the length test, so " abc123 "
                    // qualifies as "ABC123".
                    string hex = Text(item, "hex").Trim().ToUpperInvariant();
                    if (hex.Length == 6 && Num(item, "lat", out double lat2) && Num(item, "lon", out double lon2))
                    {
                        // The sighting time is the item's "timestamp", else "now" minus "seen"
                        // seconds ago, else "now". With now 100 and seen 2.5 this gives 97.5 s, or
                        // 97500 ms.
                        DateTime seenAt = DateTimeOffset.FromUnixTimeMilliseconds((long)((Num(item, "timestamp", out double seenTime)
                            ? seenTime
                            : now - (NullableNum(item, "seen") ?? 0)) * 1000)).UtcDateTime;
                        aircraft.Add(new AircraftPosition(
                            hex,
                            Text(item, "flight"),
                            lat2,
                            lon2,
                            NullableNum(item, "alt_baro"),
                            NullableNum(item, "track"),
                            seenAt,
                            Text(item, "t"),
                            false,
                            Text(item, "source"),
                            NullableNum(item, "distance_nm"),
                            seenAt,
                            NullableNum(item, "gs") ?? NullableNum(item, "speed"),
                            Text(item, "type_description"),
                            Text(item, "category")));
                    }
                }
            }

            return new NearbyAircraftSnapshot(DateTimeOffset.UtcNow, sourceNow, sources, aircraft.ToArray(), null);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception problem)
        {
            return NearbyAircraftSnapshot.Empty(problem.GetType().Name);
        }
    }
    /// <summary>
    /// A missing or non-string property reads as an empty string.
    /// </summary>
    private static string Text(JsonElement x, string n) => x.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Only JSON numbers count, so a quoted "12.3" fails and leaves v at 0.
    /// </summary>
    private static bool Num(JsonElement x, string n, out double v) { v = 0; return x.TryGetProperty(n, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out v); }
    private static double? NullableNum(JsonElement x, string n) => Num(x, n, out double v) ? v : null;
    public void Dispose() => _http.Dispose();
}
