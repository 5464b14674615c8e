/*
 * Looks up address suggestions and resolves a chosen one to coordinates. Before every request,
 * GetAsync registers through NearbyAircraftClient.RegisterAsync to get a bearer token and device
 * id, sends a GET with both, and parses the reply as JSON. A search calls SuggestAsync as the user
 * types, then ResolveAsync once, passing the same session token to both.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

namespace InternetFailover.Status;

/// <summary>An address the service suggested; the list box shows its text.</summary>
internal sealed record LocationSuggestion(string Id, string Text)
{
    public override string ToString() => Text;
}

internal sealed record ResolvedLocation(double Latitude, double Longitude, string Address);

/// <summary>
/// Address suggestions and their coordinates from the same service, registration, bearer token and
/// device id as NearbyAircraftClient. The session token groups the requests of one search. Any
/// failure throws.
/// </summary>
internal sealed class LocationSearchClient : IDisposable
{
    /// <summary>
    /// The timeout applies to the registration call too, because RegisterAsync is given this same
    /// HttpClient.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    public LocationSearchClient() => _http.DefaultRequestHeaders.UserAgent.ParseAdd("InternetHealthIQ/0.2.23");

    public async Task<LocationSuggestion[]> SuggestAsync(string query, string sessionToken, CancellationToken token)
    {
        using JsonDocument document = await GetAsync($"location/suggest?q={Uri.EscapeDataString(query)}&session={Uri.EscapeDataString(sessionToken)}", token);
        // A suggestion whose id or text is JSON null becomes an empty string and is dropped; only
        // the first 10 kept suggestions are returned.
        return document.RootElement.GetProperty("suggestions").EnumerateArray()
            .Select(x => new LocationSuggestion(x.GetProperty("id").GetString() ?? "", x.GetProperty("text").GetString() ?? ""))
            .Where(x => x.Id.Length > 0 && x.Text.Length > 0).Take(10).ToArray();
    }

    public async Task<ResolvedLocation> ResolveAsync(LocationSuggestion suggestion, string sessionToken, CancellationToken token)
    {
        using JsonDocument document = await GetAsync($"location/resolve?id={Uri.EscapeDataString(suggestion.Id)}&session={Uri.EscapeDataString(sessionToken)}", token);
        JsonElement root = document.RootElement;
        double lat = root.GetProperty("lat").GetDouble(), lon = root.GetProperty("lon").GetDouble();
        // Coordinates outside valid latitude and longitude (for example a latitude of 91) are
        // rejected here.
        if (lat is < -90 or > 90 || lon is < -180 or > 180) throw new InvalidDataException("Resolved coordinates are out of range.");
        // When "address" is absent or null, the suggestion's own text stands in as the address.
        return new ResolvedLocation(lat, lon, root.TryGetProperty("address", out JsonElement address) ? address.GetString() ?? suggestion.Text : suggestion.Text);
    }

    private async Task<JsonDocument> GetAsync(string path, CancellationToken token)
    {
        // Registration runs again on every request, so this client keeps no token between calls.
        var (bearer, device, error) = await NearbyAircraftClient.RegisterAsync(_http, token);
        if (error is not null) throw new InvalidOperationException(error);
        using HttpRequestMessage request = new(HttpMethod.Get, "https://service.example/api/v1/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Headers.Add("X-Device-ID", device);
        using HttpResponseMessage response = await _http.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        // The caller owns the returned document and must dispose it, as both public methods do
        // with using.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync());
    }

    public void Dispose() => _http.Dispose();
}
