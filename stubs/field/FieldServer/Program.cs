// Stand-in for the outside servers the service reaches: it runs inside the field's "beyond"
// namespace (stubs/field/up), where every fixed address the code names sits on the loopback.
// HTTPS on 443 and HTTP on 80 answer by host name (probe targets, capacity test, ipinfo, ipify,
// the upload collector, and files under sites/<host>/); DNS answers on UDP and TCP port 53.
// Usage: FieldServer <state directory> <registry directory>   (the state directory holds
// field.crt/field.key and sites/; the registry directory the devices' registered tokens)
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

var state = args[0];
var hosts = File.ReadAllLines(Path.Combine(state, "hosts"))
    .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(parts => parts.Length == 2)
    .ToDictionary(parts => parts[1].ToLowerInvariant(), parts => IPAddress.Parse(parts[0]));
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(state, "field.crt"), Path.Combine(state, "field.key"));

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Limits.MaxRequestBodySize = null;
    kestrel.ListenAnyIP(80);
    kestrel.ListenAnyIP(443, listen => listen.UseHttps(certificate));
});
var app = builder.Build();
var sites = Path.Combine(state, "sites");
var collector = Path.Combine(state, "collector");
Directory.CreateDirectory(collector);
// The token registry is kept where a real collector would keep it, across set-ups (stubs/field/up
// names a folder that clearing /run leaves alone).
Directory.CreateDirectory(args[1]);
var registrations = Path.Combine(args[1], "registrations.jsonl");
var tokens = Values(registrations, "token");
// The ids of the events the collector already holds, read back from received.jsonl.
var receivedEvents = Path.Combine(collector, "received.jsonl");
var eventIds = Values(receivedEvents, "eventId");

app.Run(async context =>
{
    var request = context.Request;
    var host = request.Host.Host.ToLowerInvariant();
    var caller = context.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "";
    var response = context.Response;
    switch (host, request.Path.Value)
    {
        case ("1.1.1.1", "/cdn-cgi/trace"):
            await response.WriteAsync($"fl=field\nh=1.1.1.1\nip={caller}\nts={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}\nvisit_scheme={request.Scheme}\nhttp=http/1.1\nloc=US\ntls=TLSv1.3\n");
            return;
        case ("www.google.com", "/generate_204"):
            response.StatusCode = 204;
            return;
        case ("speed.cloudflare.com", "/__down"):
            long bytes = long.TryParse(request.Query["bytes"], out var asked) ? Math.Clamp(asked, 0, 512L * 1024 * 1024) : 0;
            response.ContentLength = bytes;
            var zeros = new byte[64 * 1024];
            for (long sent = 0; sent < bytes; sent += zeros.Length)
                await response.Body.WriteAsync(zeros.AsMemory(0, (int)Math.Min(zeros.Length, bytes - sent)), context.RequestAborted);
            return;
        case ("speed.cloudflare.com", "/__up"):
            long received = 0; var buffer = new byte[64 * 1024]; int read;
            while ((read = await request.Body.ReadAsync(buffer, context.RequestAborted)) > 0) received += read;
            await response.WriteAsync($"received={received}");
            return;
        case ("ipinfo.io", "/json"):
            // The hotspot's carrier and the cable ISP are told apart by the caller's address.
            var mobile = caller.StartsWith("172.20.10.", StringComparison.Ordinal);
            await response.WriteAsJsonAsync(new { ip = caller, org = mobile ? "AS64501 Field Mobile Wireless" : "AS64500 Field Cable Co", country = "US" });
            return;
        case ("api.ipify.org", "/"):
            await response.WriteAsync(caller);
            return;
    }
    if (host == "collector.example" && request.Method == "POST")
    {
        await Collect(context);
        return;
    }
    if (host == "service.example" && request.Path.StartsWithSegments("/api/v1"))
    {
        await Comparison(context);
        return;
    }
    // Everything else is a file under sites/<host>/ (the modem pages, the update server's files).
    var root = Path.GetFullPath(Path.Combine(sites, host));
    var file = Path.GetFullPath(Path.Combine(root, request.Path.Value!.TrimStart('/') is "" ? "index.html" : request.Path.Value.TrimStart('/')));
    if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file)) { response.StatusCode = 404; return; }
    response.ContentType = file.EndsWith(".html") ? "text/html" : file.EndsWith(".json") || file.EndsWith(".js") ? "application/json" : "application/octet-stream";
    await response.SendFileAsync(file);
});

// One UDP socket per resolver address, so each answer leaves from the address that was asked.
foreach (var resolver in new[] { "1.1.1.1", "8.8.8.8", "198.41.0.4" }) _ = Task.Run(() => ServeUdp(IPAddress.Parse(resolver), hosts));
_ = Task.Run(() => ServeTcp(hosts));

// One string property of each line of a JSON-lines file; none while the file does not exist.
static HashSet<string> Values(string file, string property) => File.Exists(file)
    ? File.ReadLines(file).Select(line => System.Text.Json.JsonDocument.Parse(line).RootElement.GetProperty(property).GetString()!).ToHashSet()
    : [];

// A device's registration, into the token registry the collector and the comparison service share;
// one without a token or the device id (under the service's own name for it) gets 400.
async Task Register(HttpContext context, string deviceProperty)
{
    using var registration = await System.Text.Json.JsonDocument.ParseAsync(context.Request.Body);
    var token = registration.RootElement.GetProperty("token").GetString();
    if (string.IsNullOrEmpty(token) || !registration.RootElement.TryGetProperty(deviceProperty, out _)) { context.Response.StatusCode = 400; return; }
    lock (tokens) tokens.Add(token);
    await File.AppendAllTextAsync(registrations, registration.RootElement.GetRawText() + "\n");
}

// The comparison service: register (the same token registry as the collector), aircraft near a
// point from the field's traffic (stubs/adsb/Traffic.cs), and address suggestions and their
// coordinates from a small table near the receiver site, for a session token.
async Task Comparison(HttpContext context)
{
    var request = context.Request;
    var response = context.Response;
    var path = request.Path.Value!;
    if (path == "/api/v1/register" && request.Method == "POST")
    {
        await Register(context, "device_id");
        return;
    }
    var bearer = request.Headers.Authorization.ToString();
    lock (tokens) if (!bearer.StartsWith("Bearer ") || !tokens.Contains(bearer[7..]) || string.IsNullOrEmpty(request.Headers["X-Device-ID"])) { response.StatusCode = 401; return; }
    var query = request.Query;
    switch (path)
    {
        case "/api/v1/aircraft/nearby" when double.TryParse(query["lat"], System.Globalization.CultureInfo.InvariantCulture, out var lat) && double.TryParse(query["lon"], System.Globalization.CultureInfo.InvariantCulture, out var lon):
            var now = DateTime.UtcNow;
            var aircraft = Traffic.Fleet.Select(a => (Aircraft: a, Position: Traffic.Position(a, now)))
                .Select(x => (x.Aircraft, x.Position, Distance: Traffic.DistanceNm(lat, lon, x.Position.Latitude, x.Position.Longitude)))
                .Where(x => x.Distance <= 150)
                .Select(x => new { hex = x.Aircraft.Hex.ToLowerInvariant(), flight = x.Aircraft.Flight, lat = Math.Round(x.Position.Latitude, 5), lon = Math.Round(x.Position.Longitude, 5), alt_baro = x.Aircraft.AltitudeFeet, track = Math.Round(x.Position.Track, 1), gs = x.Aircraft.SpeedKnots, seen = 0.5, t = x.Aircraft.Type, type_description = x.Aircraft.Description, category = x.Aircraft.Category, source = "adsb", distance_nm = Math.Round(x.Distance, 1) });
            await response.WriteAsJsonAsync(new { now = (now - DateTime.UnixEpoch).TotalSeconds, sources = new[] { "field-network" }, ac = aircraft });
            return;
        case "/api/v1/location/suggest" when !string.IsNullOrEmpty(query["session"]):
            var words = query["q"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            await response.WriteAsJsonAsync(new { suggestions = Addresses.Where(a => words.All(w => a.Text.Contains(w, StringComparison.OrdinalIgnoreCase))).Select(a => new { id = a.Id, text = a.Text }) });
            return;
        case "/api/v1/location/resolve" when !string.IsNullOrEmpty(query["session"]):
            var address = Addresses.FirstOrDefault(a => a.Id == query["id"]);
            if (address is null) { response.StatusCode = 404; return; }
            await response.WriteAsJsonAsync(new { lat = address.Latitude, lon = address.Longitude, address = address.Text });
            return;
    }
    response.StatusCode = 400;
}

// The upload collector: "<endpoint>/../register" takes a device's token; the endpoint takes gzip
// JSON events with that bearer token and appends each to collector/received.jsonl; an event whose
// eventId it already holds (a file sent again after its answer was lost) gets 409 and is not
// appended again. While the file collector/fail exists it answers 503.
async Task Collect(HttpContext context)
{
    var request = context.Request;
    if (File.Exists(Path.Combine(collector, "fail"))) { context.Response.StatusCode = 503; return; }
    if (request.Path.Value!.EndsWith("/register"))
    {
        await Register(context, "deviceId");
        return;
    }
    var bearer = request.Headers.Authorization.ToString();
    lock (tokens) if (!bearer.StartsWith("Bearer ") || !tokens.Contains(bearer[7..])) { context.Response.StatusCode = 401; return; }
    using var body = request.Headers.ContentEncoding.ToString() == "gzip" ? new System.IO.Compression.GZipStream(request.Body, System.IO.Compression.CompressionMode.Decompress) : request.Body;
    using var received = await System.Text.Json.JsonDocument.ParseAsync(body);
    lock (tokens)
    {
        if (!eventIds.Add(received.RootElement.GetProperty("eventId").GetString()!)) { context.Response.StatusCode = 409; return; }
        File.AppendAllText(receivedEvents, received.RootElement.GetRawText() + "\n");
    }
    context.Response.StatusCode = 202;
}
app.Run();

// DNS: A records for the field's host names, an empty answer for other types of a known name, the
// delegation of "com" (root referral) for an NS question, NXDOMAIN for anything else.
static byte[] Answer(byte[] query, Dictionary<string, IPAddress> hosts)
{
    int offset = 12; var labels = new List<string>();
    while (query[offset] != 0) { labels.Add(Encoding.ASCII.GetString(query, offset + 1, query[offset])); offset += query[offset] + 1; }
    offset++;
    var name = string.Join('.', labels).ToLowerInvariant();
    var type = BinaryPrimitives.ReadUInt16BigEndian(query.AsSpan(offset));
    var question = query.AsSpan(12, offset + 4 - 12);
    var records = new List<byte>();
    ushort answers = 0, authorities = 0, code = 0;
    if (hosts.TryGetValue(name, out var address))
    {
        if (type == 1) { answers = 1; records.AddRange(Record(0xC00C, 1, address.GetAddressBytes())); }
    }
    else if (name == "com" && type == 2)
    {
        foreach (var server in new[] { "a.gtld-servers.net", "b.gtld-servers.net" })
        {
            authorities++;
            records.AddRange(Record(0xC00C, 2, server.Split('.').SelectMany(l => new[] { (byte)l.Length }.Concat(Encoding.ASCII.GetBytes(l))).Append((byte)0).ToArray()));
        }
    }
    else code = 3;
    var reply = new byte[12];
    query.AsSpan(0, 2).CopyTo(reply);
    var recursion = (ushort)(BinaryPrimitives.ReadUInt16BigEndian(query.AsSpan(2)) & 0x0100);
    BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), (ushort)(0x8000 | 0x0400 | recursion | 0x0080 | code));
    BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(4), 1);
    BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(6), answers);
    BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(8), authorities);
    return [.. reply, .. question, .. records];
}

static byte[] Record(ushort namePointer, ushort type, byte[] data)
{
    var record = new byte[12 + data.Length];
    BinaryPrimitives.WriteUInt16BigEndian(record, namePointer);
    BinaryPrimitives.WriteUInt16BigEndian(record.AsSpan(2), type);
    BinaryPrimitives.WriteUInt16BigEndian(record.AsSpan(4), 1);
    BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(6), 300);
    BinaryPrimitives.WriteUInt16BigEndian(record.AsSpan(10), (ushort)data.Length);
    data.CopyTo(record, 12);
    return record;
}

static async Task ServeUdp(IPAddress address, Dictionary<string, IPAddress> hosts)
{
    using var udp = new UdpClient(new IPEndPoint(address, 53));
    while (true)
    {
        // A malformed query, or a reply that cannot be delivered (the caller's link just went
        // down), is dropped; the server keeps answering.
        try { var query = await udp.ReceiveAsync(); await udp.SendAsync(Answer(query.Buffer, hosts), query.RemoteEndPoint); } catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or SocketException) { }
    }
}

static async Task ServeTcp(Dictionary<string, IPAddress> hosts)
{
    var listener = new TcpListener(IPAddress.Any, 53);
    listener.Start();
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var length = new byte[2];
                    await stream.ReadExactlyAsync(length);
                    var query = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
                    await stream.ReadExactlyAsync(query);
                    var reply = Answer(query, hosts);
                    BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)reply.Length);
                    await stream.WriteAsync(length);
                    await stream.WriteAsync(reply);
                }
                catch (Exception e) when (e is IOException or SocketException or IndexOutOfRangeException or ArgumentException) { }
            }
        });
    }
}

sealed record Address(string Id, string Text, double Latitude, double Longitude);

static partial class Program
{
    static readonly Address[] Addresses =
    [
        new("field-1", "100 Field Avenue, Riverside", 44.9790, -93.2620),
        new("field-2", "250 Tower Road, Riverside", 44.9900, -93.2500),
        new("field-3", "12 Hangar Lane, Lakeview", 44.8800, -93.2200),
        new("field-4", "8 Antenna Court, Hillcrest", 45.0500, -93.3500),
    ];
}
