/*
 * Checks DNS reachability from one local address by sending queries to several servers over both
 * UDP and TCP. RunAsync builds the target list: configured resolvers of the same address family,
 * two public resolvers and one root server. Each target gets one query per protocol, and all
 * queries run at once. Query encodes each question with BuildQuery, checks the response header and
 * reduces the outcome to a Probe record.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace InternetFailover.Monitor;

internal static partial class DnsProtocolCollector{
    public static async Task<IReadOnlyList<Probe>> RunAsync(IPAddress localAddress, IEnumerable<string> configuredResolvers, CancellationToken token){
        var targets = configuredResolvers.Where(x => IPAddress.TryParse(x, out var a) && a.AddressFamily == localAddress.AddressFamily).Distinct()
            .Select(x => (x,"configured-recursive","www.google.com",(ushort)1))
            .Concat(new[]{("1.1.1.1","public-recursive","www.google.com",(ushort)1),("8.8.8.8","public-recursive","www.google.com",(ushort)1),("198.41.0.4","direct-root-authoritative","com",(ushort)2)})
            .DistinctBy(x => (x.Item1,x.Item2)).ToArray();
        // Results come back in target order, with UDP before TCP for each target.
        return await Task.WhenAll(targets.SelectMany(t => new[]{Query(localAddress,t.Item1,t.Item2,t.Item3,t.Item4,false,token),Query(localAddress,t.Item1,t.Item2,t.Item3,t.Item4,true,token)}));
    }
    private static async Task<Probe> Query(IPAddress local,string server,string role,string name,ushort type,bool tcp,CancellationToken token){
        var clock = Stopwatch.StartNew();
        try{
            // Each query gets its own 3-second limit and also stops when the caller's token is
            // cancelled.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token); cts.CancelAfter(TimeSpan.FromSeconds(3));
            // The root server is queried without the recursion-desired flag.
            var id = (ushort)System.Random.Shared.Next(1,65535); var query = BuildQuery(id,name,type,role != "direct-root-authoritative");
            var endpoint = new IPEndPoint(IPAddress.Parse(server),53); byte[] response;
            if(tcp){
                using var client = new TcpClient(new IPEndPoint(local,0)); await client.ConnectAsync(endpoint.Address,endpoint.Port,cts.Token); await using var stream = client.GetStream();
                // DNS over TCP puts a 2-byte big-endian length before each message, for both the
                // query and the response.
                var length = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(length,(ushort)query.Length); await stream.WriteAsync(length,cts.Token); await stream.WriteAsync(query,cts.Token);
                await stream.ReadExactlyAsync(length,cts.Token); var n = BinaryPrimitives.ReadUInt16BigEndian(length); if(n > 65536) throw new InvalidDataException("DNS response exceeded limit"); response = new byte[n]; await stream.ReadExactlyAsync(response,cts.Token);
            }
            else{
                // Connecting the UDP client binds the receive to this server's endpoint.
                using var client = new UdpClient(new IPEndPoint(local,0)); client.Connect(endpoint); await client.SendAsync(query,cts.Token); response = (await client.ReceiveAsync(cts.Token)).Buffer;
            }
            // A response shorter than the 12-byte header, or one whose id does not match, counts
            // as a failure.
            if(response.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(response) != id) throw new InvalidDataException("Invalid DNS response");
            // The response code is in the low four bits of the flags. The answer count is at
            // offset 6.
            var flags = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(2)); var code = flags & 15; var answers = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(6));
            // The authority count lets a referral with no answers, like the root's reply for
            // "com", count as success.
            var authorities = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(8));
            // Success needs the response bit (32768) set, response code 0, and at least one answer
            // or authority record.
            return new(server,role,tcp ? "TCP" : "UDP",(flags & 32768) != 0 && code == 0 && (answers > 0 || authorities > 0),Math.Round(clock.Elapsed.TotalMilliseconds,1),code,answers,null);
        } catch(Exception ex){return new(server,role,tcp ? "TCP" : "UDP",false,Math.Round(clock.Elapsed.TotalMilliseconds,1),null,null,ex is OperationCanceledException ? "timeout" : ex.GetType().Name);}
    }
    /// <summary>
    /// One question of class IN: the 12-byte header (id, RD flag, one question) followed by the
    /// name as length-prefixed labels, the type and the class.
    /// </summary>
    internal static byte[] BuildQuery(ushort id,string name,ushort type,bool recursionDesired){
        // A trailing dot and any empty labels are dropped, so "com." encodes the same as "com".
        var labels = name.TrimEnd('.').Split('.',StringSplitOptions.RemoveEmptyEntries);
        if(labels.Any(x => x.Length > 63)) throw new ArgumentException("DNS label too long",nameof(name));
        var query = new byte[12 + labels.Sum(x => x.Length + 1) + 1 + 4];
        BinaryPrimitives.WriteUInt16BigEndian(query,id); BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(2),(ushort)(recursionDesired ? 0x0100 : 0)); BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(4),1);
        var offset = 12;
        foreach(var label in labels){ query[offset++] = (byte)label.Length; offset += System.Text.Encoding.ASCII.GetBytes(label,query.AsSpan(offset)); }
        // The zero-length root label ends the name.
        query[offset++] = 0;
        BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(offset),type); BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(offset + 2),1);
        return query;
    }
    /// <summary>
    /// On failure, ResponseCode and AnswerCount are null and Error holds "timeout" or the exception
    /// type name.
    /// </summary>
    internal sealed record Probe(string Server,string Role,string Protocol,bool Success,double ElapsedMs,int? ResponseCode,int? AnswerCount,string? Error);
}
