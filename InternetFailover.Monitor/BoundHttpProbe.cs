using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using InternetFailover.Core;

namespace InternetFailover.Monitor;

internal sealed record HttpProbeTarget(string Name, Uri Uri);

/// <summary>
/// An HTTP(S) GET whose socket is bound to one adapter's address, so the probe measures that
/// adapter's path whatever the default route is.
/// </summary>
internal static class BoundHttpProbe
{
    /// <summary>
    /// Success is a 2xx status. Detail is "HTTP &lt;code&gt;" whenever a response arrived, otherwise
    /// the failure or "timeout". TLS and server time is first byte less TCP connect.
    /// </summary>
    public static async Task<ProbeResult> RunAsync(IPAddress localAddress, HttpProbeTarget target, TimeSpan timeout, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        double? connectMs = null;
        using var client = CreateClient(localAddress, elapsed => connectMs = elapsed);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(timeout);
        try
        {
            using var response = await client.GetAsync(target.Uri, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            var firstByteMs = Math.Round(clock.Elapsed.TotalMilliseconds, 1);
            return new ProbeResult(target.Name, response.IsSuccessStatusCode, clock.Elapsed, $"HTTP {(int)response.StatusCode}",
                connectMs, firstByteMs, connectMs is { } connect ? Math.Round(firstByteMs - connect, 1) : null);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new ProbeResult(target.Name, false, clock.Elapsed, "timeout", connectMs);
        }
        catch (HttpRequestException ex)
        {
            return new ProbeResult(target.Name, false, clock.Elapsed, ex.HttpRequestError + ": " + (ex.InnerException?.Message ?? ex.Message), connectMs);
        }
    }

    /// <summary>
    /// Each connection binds to the given local address on an ephemeral port; no proxy, no reused
    /// connections, no redirects.
    /// </summary>
    internal static HttpClient CreateClient(IPAddress address, Action<double>? connected = null) => new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.Zero,
        ConnectCallback = async (context, token) =>
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Bind(new IPEndPoint(address, 0));
                var clock = Stopwatch.StartNew();
                await socket.ConnectAsync(context.DnsEndPoint, token);
                connected?.Invoke(Math.Round(clock.Elapsed.TotalMilliseconds, 1));
                return new NetworkStream(socket, true);
            }
            catch { socket.Dispose(); throw; }
        }
    }) { Timeout = Timeout.InfiniteTimeSpan };
}
