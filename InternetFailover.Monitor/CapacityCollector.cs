/*
 * Measures a link's capacity through one local IP address by forcing every HTTP request out of
 * that address. It samples idle latency, then runs a download and an upload one after the other
 * while probing latency alongside each. Any failure becomes an invalid Result with elapsed time
 * and error text instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
namespace InternetFailover.Monitor;internal static class CapacityCollector{static readonly Uri LatencyUri=new("https://speed.cloudflare.com/__down?bytes=0");
internal sealed record Result(bool Valid,long DownloadBytes,double? DownloadMbps,long UploadBytes,double? UploadMbps,double? IdleLatencyMs,double? DownloadLoadedLatencyMs,double? UploadLoadedLatencyMs,double? DownloadLatencyIncreaseMs,double? UploadLatencyIncreaseMs,double ElapsedMs,string? Error);

/// <summary>
/// The three idle probes run before the timeout exists, so only the caller's token bounds them;
/// failed probes are dropped, leaving zero to three samples.
/// </summary>
public static async Task<Result> RunAsync(IPAddress localAddress,long downloadBytes,long uploadBytes,TimeSpan timeout,CancellationToken token){var total=Stopwatch.StartNew();try{var idle=new List<double>();for(var i=0;i<3;i++){var sample=await Latency(localAddress,token);if(sample is not null)idle.Add(sample.Value);}
// One timeout covers both transfers and their probes. Each transfer starts unawaited so
// MeasureWhile can probe under load, and the upload starts only after the download ends.
var idleMedian=Median(idle);using var cts=CancellationTokenSource.CreateLinkedTokenSource(token);cts.CancelAfter(timeout);var download=TransferDownload(localAddress,downloadBytes,cts.Token);var downloadLoaded=await MeasureWhile(localAddress,download,cts.Token);var down=await download;var upload=TransferUpload(localAddress,uploadBytes,cts.Token);var uploadLoaded=await MeasureWhile(localAddress,upload,cts.Token);var up=await upload;
// Cancellation from either the timeout or the caller is reported as "timeout"; a failed transfer
// surfaces here when its task is awaited.
return new(true,down.Bytes,down.Mbps,up.Bytes,up.Mbps,idleMedian,Median(downloadLoaded),Median(uploadLoaded),Delta(Median(downloadLoaded),idleMedian),Delta(Median(uploadLoaded),idleMedian),Math.Round(total.Elapsed.TotalMilliseconds,1),null);}catch(Exception exception){return new(false,0,null,0,null,null,null,null,null,null,Math.Round(total.Elapsed.TotalMilliseconds,1),exception is OperationCanceledException?"timeout":exception.GetType().Name+": "+exception.Message);}}
/// <summary>
/// The do-while probes at least once even if the transfer already ended, and stops at 20 samples or
/// once the transfer completes, faulted included.
/// </summary>
static async Task<List<double>> MeasureWhile(IPAddress address,Task transfer,CancellationToken token){var values=new List<double>();do{var sample=await Latency(address,token);if(sample is not null)values.Add(sample.Value);}while(!transfer.IsCompleted&&values.Count<20);return values;}
/// <summary>
/// Timing stops at response headers; because Client builds a fresh, unpooled client, each probe
/// includes connection setup. Errors and cancellation give null.
/// </summary>
static async Task<double?> Latency(IPAddress address,CancellationToken token){try{using var client=Client(address);var clock=Stopwatch.StartNew();using var response=await client.GetAsync(LatencyUri,HttpCompletionOption.ResponseHeadersRead,token);return response.IsSuccessStatusCode?Math.Round(clock.Elapsed.TotalMilliseconds,1):null;}catch(Exception exception) when(exception is HttpRequestException or OperationCanceledException){return null;}}
/// <summary>
/// Counts bytes actually read, so the rate reflects what arrived rather than what was requested.
/// </summary>
static async Task<(long Bytes,double Mbps)> TransferDownload(IPAddress address,long bytes,CancellationToken token){using var client=Client(address);var clock=Stopwatch.StartNew();using var response=await client.GetAsync($"https://speed.cloudflare.com/__down?bytes={bytes}",HttpCompletionOption.ResponseHeadersRead,token);response.EnsureSuccessStatusCode();await using var stream=await response.Content.ReadAsStreamAsync(token);var buffer=new byte[65536];long received=0;int read;while((read=await stream.ReadAsync(buffer,token))>0)received+=read;return(received,Mbps(received,clock.Elapsed));}
/// <summary>
/// The body is zeros with Content-Length set up front; the rate uses the requested count.
/// </summary>
static async Task<(long Bytes,double Mbps)> TransferUpload(IPAddress address,long bytes,CancellationToken token){using var client=Client(address);using var content=new StreamContent(new ZeroStream(bytes));content.Headers.ContentLength=bytes;var clock=Stopwatch.StartNew();using var response=await client.PostAsync("https://speed.cloudflare.com/__up",content,token);response.EnsureSuccessStatusCode();return(bytes,Mbps(bytes,clock.Elapsed));}
/// <summary>
/// Binding to the address with port 0 lets the OS pick a port while pinning traffic to that
/// address; zero connection lifetime stops reuse, and the infinite timeout leaves cancellation
/// tokens as the only limit. The socket is disposed if connecting fails.
/// </summary>
static HttpClient Client(IPAddress address)=>new(new SocketsHttpHandler{UseProxy=false,PooledConnectionLifetime=TimeSpan.Zero,ConnectCallback=async(context,token)=>{var socket=new Socket(address.AddressFamily,SocketType.Stream,ProtocolType.Tcp);socket.Bind(new IPEndPoint(address,0));try{await socket.ConnectAsync(context.DnsEndPoint,token);return new NetworkStream(socket,true);}catch{socket.Dispose();throw;}}}){Timeout=Timeout.InfiniteTimeSpan};
/// <summary>
/// Example: 25,000,000 bytes in 2 s gives 200,000,000 / 2 / 1,000,000 = 100 Mbps.
/// </summary>
static double Mbps(long bytes,TimeSpan elapsed)=>Math.Round(bytes*8.0/elapsed.TotalSeconds/1000000,2);
/// <summary>
/// An even count takes the upper middle: 10, 20, 30, 40 gives index 2, so 30.
/// </summary>
static double? Median(List<double> values)=>values.Count==0?null:values.Order().ElementAt(values.Count/2);
/// <summary>
/// Example: loaded 85.0 and idle 20.5 give 64.5.
/// </summary>
static double? Delta(double? loaded,double? idle)=>loaded is not null&&idle is not null?Math.Round(loaded.Value-idle.Value,1):null;
/// <summary>
/// A read-only, non-seekable run of zero bytes, so the upload needs no real buffer.
/// </summary>
sealed class ZeroStream(long length):Stream{long _position;public override bool CanRead=>true;public override bool CanSeek=>false;public override bool CanWrite=>false;public override long Length=>length;public override long Position{get=>_position;set=>throw new NotSupportedException();}
/// <summary>
/// Reads at most the remaining bytes, returning 0 at the end to signal end of stream.
/// </summary>
public override int Read(byte[] buffer,int offset,int count){var read=(int)Math.Min(count,Length-_position);Array.Clear(buffer,offset,read);_position+=read;return read;}
public override int Read(Span<byte> buffer){var read=(int)Math.Min(buffer.Length,Length-_position);buffer[..read].Clear();_position+=read;return read;}
public override ValueTask<int> ReadAsync(Memory<byte> buffer,CancellationToken cancellationToken=default)=>ValueTask.FromResult(Read(buffer.Span));
public override void Flush(){}public override long Seek(long o,SeekOrigin s)=>throw new NotSupportedException();public override void SetLength(long v)=>throw new NotSupportedException();public override void Write(byte[]b,int o,int c)=>throw new NotSupportedException();}}
