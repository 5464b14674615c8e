// Stand-in for the USB ADS-B receivers, their decoder and the feeder agent's files, run on "this
// computer" (stubs/field/up starts it inside the field). Usage: Decoder <feeder directory>
// - The feeder's receiver inventory, written into the feeder directory under the names the
//   Windows paths take on Linux ("C:\ProgramData\ADSBiq\receivers.json" is one file name;
//   Path.Combine(@"C:\ProgramData\WelmeRen", "receivers.json") a folder and a file), unless there;
//   the WelmeRen copies (both forms) follow the ADSBiq one.
// - For each ADS-B receiver, SBS text on its sbsPort and Beast frames with a signal byte on its
//   beastPort (127.0.0.1), from the aircraft of Traffic within range of the site.
// - Each second, the live-rate sidecars under CommonApplicationData, with the rates it serves:
//   ADSBiq/<role>-live-<receiverId>.json and WelmeRen/vdl2-live-<port>.json.
// - VDL2 position reports appended to "C:\ProgramData\WelmeRen\vdl2-history.jsonl".
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

var feeder = Path.GetFullPath(args[0]);
Directory.CreateDirectory(feeder);
var inventory = Path.Combine(feeder, @"C:\ProgramData\ADSBiq\receivers.json");
if (!File.Exists(inventory))
    File.WriteAllText(inventory, JsonSerializer.Serialize(new
    {
        receivers = new object[]
        {
            new { receiverId = "a1b2c3d4-0001", role = "adsb", product = "Nooelec NESDR SMArt v5", serial = "00000001", sbsPort = 30003, beastPort = 30005 },
            new { receiverId = "a1b2c3d4-0002", role = "uat", product = "FlightAware Pro Stick Plus 978", serial = "00000002", beastPort = 30006 },
            new { receiverId = "a1b2c3d4-0003", role = "vdl2", product = "RTL-SDR Blog V3", serial = "00000003", vdl2Port = 5555 },
        }
    }));
var welmeRen = Path.Combine(feeder, @"C:\ProgramData\WelmeRen");
Directory.CreateDirectory(welmeRen);
File.Copy(inventory, Path.Combine(welmeRen, "receivers.json"), true);
File.Copy(inventory, Path.Combine(feeder, @"C:\ProgramData\WelmeRen\receivers.json"), true);
var history = Path.Combine(feeder, @"C:\ProgramData\WelmeRen\vdl2-history.jsonl");
var data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
Directory.CreateDirectory(Path.Combine(data, "ADSBiq"));
Directory.CreateDirectory(Path.Combine(data, "WelmeRen"));

using var document = JsonDocument.Parse(File.ReadAllText(inventory));
var receivers = document.RootElement.GetProperty("receivers").EnumerateArray()
    .Select(r => (Id: r.GetProperty("receiverId").GetString()!, Role: r.GetProperty("role").GetString()!, Sbs: Port(r, "sbsPort"), Beast: Port(r, "beastPort"), Vdl2: Port(r, "vdl2Port"))).ToArray();
var sbsClients = new ConcurrentDictionary<Stream, byte>();
var beastClients = new ConcurrentDictionary<Stream, byte>();
foreach (var receiver in receivers.Where(r => r.Role == "adsb"))
{
    if (receiver.Sbs > 0) _ = Listen(receiver.Sbs, sbsClients);
    if (receiver.Beast > 0) _ = Listen(receiver.Beast, beastClients);
}

var sent = new Queue<DateTime>();
var lastHistory = DateTime.MinValue;
for (var tick = 0; ; tick++)
{
    var now = DateTime.UtcNow;
    var heard = Traffic.Fleet.Select(a => (Aircraft: a, Position: Traffic.Position(a, now)))
        .Select(x => (x.Aircraft, x.Position, Range: Traffic.DistanceNm(Traffic.SiteLatitude, Traffic.SiteLongitude, x.Position.Latitude, x.Position.Longitude)))
        .Where(x => x.Range <= Traffic.DecoderRangeNm).ToArray();
    var lines = new StringBuilder();
    var frames = new List<byte>();
    foreach (var (aircraft, position, range) in heard)
    {
        string date = now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), time = now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        string Message(int type, string fields) => $"MSG,{type},1,1,{aircraft.Hex},1,{date},{time},{date},{time},{fields}\r\n";
        if (tick % 10 == 0) lines.Append(Message(1, $"{aircraft.Flight},,,,,,,,,,,0"));
        lines.Append(Message(3, FormattableString.Invariant($",{aircraft.AltitudeFeet:0},,,{position.Latitude:0.00000},{position.Longitude:0.00000},,,0,0,0,0")));
        lines.Append(Message(4, FormattableString.Invariant($",,{aircraft.SpeedKnots:0},{position.Track:0.0},,,0,,,,,0")));
        // A long Mode S frame (escape, '3', 6-byte timestamp, signal, 14 bytes), signal falling with range.
        var frame = new List<byte> { 0x1a, 0x33, 0, 0, 0, 0, 0, (byte)tick, (byte)Math.Clamp(255 - range * 5, 1, 255), 0x8d };
        frame.AddRange(Convert.FromHexString(aircraft.Hex));
        frame.AddRange(new byte[10]);
        frames.Add(frame[0]);
        frames.Add(frame[1]);
        foreach (var value in frame.Skip(2)) { frames.Add(value); if (value == 0x1a) frames.Add(value); }
    }
    var text = Encoding.ASCII.GetBytes(lines.ToString());
    Broadcast(sbsClients, text);
    Broadcast(beastClients, frames.ToArray());
    foreach (var _ in Enumerable.Range(0, text.Count(b => b == '\n'))) sent.Enqueue(now);
    while (sent.TryPeek(out var oldest) && now - oldest > TimeSpan.FromSeconds(1)) sent.Dequeue();

    if (tick % 2 == 0)
        foreach (var receiver in receivers)
        {
            object? sidecar = receiver.Role switch
            {
                "adsb" => new { role = "adsb", receiverId = receiver.Id, active = true, updatedAt = now, messagesPerSecond = (double)sent.Count },
                "uat" => new { role = "uat", receiverId = receiver.Id, active = true, updatedAt = now, messagesPerSecond = (double)heard.Count(x => x.Aircraft.AltitudeFeet < 18000) },
                "vdl2" when receiver.Vdl2 > 0 => new { localPort = receiver.Vdl2, active = true, updatedAt = now, messagesPerSecond = Math.Round(heard.Length * 0.1, 2) },
                _ => null
            };
            if (sidecar is null) continue;
            var name = receiver.Role == "vdl2" ? Path.Combine(data, "WelmeRen", $"vdl2-live-{receiver.Vdl2}.json") : Path.Combine(data, "ADSBiq", $"{receiver.Role}-live-{receiver.Id}.json");
            File.WriteAllText(name + ".tmp", JsonSerializer.Serialize(sidecar));
            File.Move(name + ".tmp", name, true);
        }
    if (now - lastHistory >= TimeSpan.FromSeconds(10) && heard.Length > 0 && receivers.Any(r => r.Role == "vdl2"))
    {
        lastHistory = now;
        var (aircraft, position, _) = heard[tick / 20 % heard.Length];
        File.AppendAllText(history, JsonSerializer.Serialize(new { receivedAt = now, payload = new { vdl2 = new { avlc = new { acars = new { hex = aircraft.Hex, flight = aircraft.Flight, lat = Math.Round(position.Latitude, 4), lon = Math.Round(position.Longitude, 4), altitude = aircraft.AltitudeFeet } } } } }) + "\n");
    }
    await Task.Delay(500);
}

static int Port(JsonElement receiver, string name) => receiver.TryGetProperty(name, out var port) && port.TryGetInt32(out var value) ? value : 0;

static async Task Listen(int port, ConcurrentDictionary<Stream, byte> clients)
{
    var listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        client.NoDelay = true;
        // A client that stops reading is dropped instead of holding up everyone's feed.
        client.SendTimeout = 2000;
        clients[client.GetStream()] = 0;
    }
}

static void Broadcast(ConcurrentDictionary<Stream, byte> clients, byte[] bytes)
{
    if (bytes.Length == 0) return;
    foreach (var client in clients.Keys)
    {
        try { client.Write(bytes); }
        catch (IOException) { clients.TryRemove(client, out _); client.Dispose(); }
    }
}
