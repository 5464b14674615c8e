/*
 * Keeps two background TCP readers on local ports and turns what they read into point-in-time
 * snapshots. AdsbSbsReceiver folds each comma-separated MSG line into a per-aircraft table and a
 * timestamp queue, and its Snapshot prunes that state to derive the message rate, the aircraft
 * list and the range per bearing. BeastActivityMonitor only counts bytes and samples a signal
 * level from binary data. Start must be called before any data arrives, and Snapshot may run on
 * another thread than the read loop.
 */
using System.IO;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Globalization;
namespace InternetFailover.Status;

internal readonly record struct AdsbSnapshot(bool Connected, double MessagesPerSecond, int AircraftCount, double? MaxRangeNm, double[] RangeByBearingNm, long TotalMessages, DateTime? LastMessageUtc, string? LastAircraft, AircraftPosition[] Aircraft);
internal sealed class AdsbSbsReceiver : IDisposable
{
    private readonly int _port; private volatile bool _connected; private Task? _task;
    private readonly CancellationTokenSource _stop=new(); private long _totalMessages, _lastMessageTicks; private string? _lastAircraft;
    /// <summary>
    /// Keyed by field 4; each value keeps its last non-null reading, while Seen moves on every
    /// message.
    /// </summary>
    private readonly ConcurrentDictionary<string,(DateTime Seen,double? Lat,double? Lon,double? Alt,double? Track,double? Speed,string? Flight)> _aircraft=new();
    /// <summary>
    /// Arrival times for the rate; Snapshot drops entries older than ten seconds.
    /// </summary>
    private readonly ConcurrentQueue<DateTime> _messages=new();
    public double? ReceiverLatitude{get;set;} public double? ReceiverLongitude{get;set;}
    public AdsbSbsReceiver(int port=30003){_port=port;} public void Start(){_task??=Task.Run(ReadLoop);}
    /// <summary>
    /// Reconnects after any failure with a two second pause, and cancellation ends the loop.
    /// </summary>
    private async Task ReadLoop(){while(!_stop.IsCancellationRequested){try{using TcpClient tcp=new();await tcp.ConnectAsync("127.0.0.1",_port,_stop.Token);_connected=true;using var reader=new StreamReader(tcp.GetStream(),System.Text.Encoding.ASCII);string? line;while(!_stop.IsCancellationRequested&&(line=await reader.ReadLineAsync(_stop.Token))is not null)Parse(line,DateTime.UtcNow);}catch(OperationCanceledException){break;}catch{_connected=false;try{await Task.Delay(2000,_stop.Token);}catch{}}finally{_connected=false;}}}
    /// <summary>
    /// A MSG line counts toward rate and total even when field 4 is empty, but then updates no
    /// aircraft.
    /// </summary>
    internal void Parse(string line,DateTime at){var f=line.Split(','); if(f.Length<5||f[0]!="MSG")return; _messages.Enqueue(at); Interlocked.Increment(ref _totalMessages); Interlocked.Exchange(ref _lastMessageTicks,at.Ticks);var hex=f[4]; if(hex.Length==0)return;_lastAircraft=hex;
    double? lat=f.Length>14&&double.TryParse(f[14],NumberStyles.Float,CultureInfo.InvariantCulture,out var parsedLat)?parsedLat:null;
    double? lon=f.Length>15&&double.TryParse(f[15],NumberStyles.Float,CultureInfo.InvariantCulture,out var parsedLon)?parsedLon:null;
    double? alt=f.Length>11&&double.TryParse(f[11],out var parsedAlt)?parsedAlt:null;
    double? track=f.Length>13&&double.TryParse(f[13],NumberStyles.Float,CultureInfo.InvariantCulture,out var parsedTrack)?parsedTrack:null;
    double? speed=f.Length>12&&double.TryParse(f[12],NumberStyles.Float,CultureInfo.InvariantCulture,out var parsedSpeed)?parsedSpeed:null;
    string? flight=f.Length>10&&!string.IsNullOrWhiteSpace(f[10])?f[10].Trim():null;
    // The merge keeps older values for fields this line left blank, so a position survives lines
    // that carry only speed or callsign.
    _aircraft.AddOrUpdate(hex,(at,lat,lon,alt,track,speed,flight),(_,old)=>(at,lat??old.Lat,lon??old.Lon,alt??old.Alt,track??old.Track,speed??old.Speed,flight??old.Flight));}
    /// <summary>
    /// Aircraft unseen for 60 seconds are dropped. Ranges holds the farthest aircraft per 10-degree
    /// sector, so bearing 47.3 lands at index 4. Range needs the receiver location, and only
    /// aircraft with both coordinates are listed. Rate is count over window seconds, so 250 in 10
    /// seconds gives 25.
    /// </summary>
    public AdsbSnapshot Snapshot(TimeSpan? rateWindow=null){var now=DateTime.UtcNow; while(_messages.TryPeek(out var oldest)&&now-oldest>TimeSpan.FromSeconds(10))_messages.TryDequeue(out _); foreach(var gone in _aircraft.Where(x=>now-x.Value.Seen>TimeSpan.FromSeconds(60)).ToArray())_aircraft.TryRemove(gone.Key,out _); var ranges=new double[36]; double? maxRange=null; if(ReceiverLatitude is{} rlat&&ReceiverLongitude is{} rlon)foreach(var a in _aircraft.Values)if(a.Lat is{} lat&&a.Lon is{} lon){var m=Geo(rlat,rlon,lat,lon);ranges[(int)(m.bearing/10)%36]=Math.Max(ranges[(int)(m.bearing/10)%36],m.nm);maxRange=Math.Max(maxRange??0,m.nm);}var aircraft=_aircraft.Select(x=> x.Value.Lat is{} lat2&&x.Value.Lon is{} lon2?new AircraftPosition(x.Key,x.Value.Flight,lat2,lon2,x.Value.Alt,x.Value.Track,x.Value.Seen,null,true,null,null,null,x.Value.Speed,null,null):default).Where(x=>x.Hex is not null).ToArray(); var window=rateWindow??TimeSpan.FromSeconds(10);var rate=_messages.Count(t=>now-t<=window)/window.TotalSeconds; long ticks=Interlocked.Read(ref _lastMessageTicks); return new AdsbSnapshot(_connected,rate,_aircraft.Count,maxRange,ranges,Interlocked.Read(ref _totalMessages),ticks==0?null:new DateTime(ticks,DateTimeKind.Utc),_lastAircraft,aircraft);}
    /// <summary>
    /// Haversine distance plus initial bearing, shifted by 360 and taken modulo 360 to stay within
    /// 0 to 360.
    /// </summary>
    private static (double nm,double bearing) Geo(double lat1,double lon1,double lat2,double lon2){double φ1=lat1*Math.PI/180,φ2=lat2*Math.PI/180,dφ=(lat2-lat1)*Math.PI/180,dλ=(lon2-lon1)*Math.PI/180;double a=Math.Sin(dφ/2)*Math.Sin(dφ/2)+Math.Cos(φ1)*Math.Cos(φ2)*Math.Sin(dλ/2)*Math.Sin(dλ/2);double nm=6880.13*Math.Atan2(Math.Sqrt(a),Math.Sqrt(1-a));double y=Math.Sin(dλ)*Math.Cos(φ2),x=Math.Cos(φ1)*Math.Sin(φ2)-Math.Sin(φ1)*Math.Cos(φ2)*Math.Cos(dλ);return(nm,(Math.Atan2(y,x)*180/Math.PI+360)%360);}
    /// <summary>
    /// Waits at most one second for the loop before freeing the token source.
    /// </summary>
    public void Dispose(){_stop.Cancel();try{_task?.Wait(1000);}catch{}_stop.Dispose();}
}

internal readonly record struct BeastSnapshot(bool Connected, long Bytes, DateTime? LastDataUtc, double? SignalPercent);

internal sealed class BeastActivityMonitor : IDisposable
{
    private readonly int _port; private readonly CancellationTokenSource _stop=new(); private Task? _task;
    private long _bytes;
    private long _lastTicks; private long _signalBits; private volatile bool _connected;
    public BeastActivityMonitor(int port=30005){_port=port;}
    public void Start(){_task??=Task.Run(ReadLoop);}
    /// <summary>
    /// Looks for byte 0x1a followed by 0x32 or 0x33 and reads the level eight bytes on, where
    /// i+8&lt;n keeps it inside this read. The level is sqrt(b/255)*100, so 64 gives about 50.1.
    /// </summary>
    private async Task ReadLoop(){var buffer=new byte[8192];while(!_stop.IsCancellationRequested){try{using TcpClient tcp=new();await tcp.ConnectAsync("127.0.0.1",_port,_stop.Token);_connected=true;using var stream=tcp.GetStream();int n;while((n=await stream.ReadAsync(buffer,_stop.Token))>0){Interlocked.Add(ref _bytes,n);Interlocked.Exchange(ref _lastTicks,DateTime.UtcNow.Ticks);for(int i=0;i+8<n;i++)if(buffer[i]==0x1a&&(buffer[i+1]==0x32||buffer[i+1]==0x33)){var signal=Math.Min(100,Math.Sqrt(buffer[i+8]/255.0)*100);Interlocked.Exchange(ref _signalBits,BitConverter.DoubleToInt64Bits(signal));}}}catch(OperationCanceledException){break;}catch{try{await Task.Delay(2000,_stop.Token);}catch{}}finally{_connected=false;}}}
    public BeastSnapshot Snapshot()
    {
        long ticks=Interlocked.Read(ref _lastTicks);
        long signalBits=Interlocked.Read(ref _signalBits);
        // The signal is stored as raw bits for atomic access; zero bits, including a 0.0 level,
        // report as null.
        return new BeastSnapshot(_connected, Interlocked.Read(ref _bytes), ticks==0?null:new DateTime(ticks, DateTimeKind.Utc), signalBits==0?null:BitConverter.Int64BitsToDouble(signalBits));
    }
    public void Dispose(){_stop.Cancel();try{_task?.Wait(1000);}catch{}_stop.Dispose();}
}
