/*
 * Exercises SummaryUploader against temporary data directories: which events enter the on-disk
 * queue and how its size cap drops the oldest. Against a small loopback HTTP server it also covers
 * registration, bearer-authorised uploads and back-off after failure across successive PumpAsync
 * calls.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using InternetFailover.Monitor;
using Xunit;

namespace InternetFailover.Tests;

public class UploaderTests
{
    static FailoverConfig Config(string? endpoint, int queueMegabytes = 64)
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        return new FailoverConfig { DataDirectory = data, UploadEndpoint = endpoint, UploadTokenPath = Path.Combine(data, "identity", "upload.token"), UploadQueueMaxMegabytes = queueMegabytes };
    }

    /// <summary>
    /// Sorted by file name, which here follows enqueue order, so the first entry is the oldest kept
    /// event.
    /// </summary>
    static string[] Pending(FailoverConfig config) => Directory.GetFiles(Path.Combine(config.DataDirectory, "queue", "pending"), "*.json").Order().ToArray();

    [Fact]
    public void Queue_takes_only_eligible_events_and_drops_the_oldest_past_its_cap()
    {
        var config = Config("https://collector.example/v1/events", 1);
        using var uploader = new SummaryUploader(config);
        // observation is not an uploadable event, so nothing is queued.
        uploader.Enqueue("observation", new { }, DateTimeOffset.UtcNow);
        Assert.Empty(Pending(config));
        var start = DateTimeOffset.UtcNow;
        // Three events of about 400 KB each together exceed the 1 MB cap, so the oldest, i = 0, is
        // dropped and i = 1 becomes the first kept.
        for (var i = 0; i < 3; i++) uploader.Enqueue("startup", new { filler = new string('x', 400_000), i }, start.AddSeconds(i));
        var kept = Pending(config);
        Assert.Equal(2, kept.Length);
        Assert.Contains("\"i\":1", File.ReadAllText(kept[0]));

        var none = Config(null);
        using var disabled = new SummaryUploader(none);
        // Without an endpoint uploads are off, and even eligible events stay out of the queue.
        disabled.Enqueue("startup", new { }, DateTimeOffset.UtcNow);
        Assert.Empty(Pending(none));
    }

    // A plain HTTP/1.1 endpoint on the listener's port: reads each request whole, notes its path and
    // Authorization header and answers registration with 200, anything else with status().
    static List<string> Serve(TcpListener listener, Func<int> status)
    {
        var requests = new List<string>();
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                // The request head is collected a byte at a time until the blank line that ends
                // the headers.
                var head = new List<byte>();
                while (!Encoding.ASCII.GetString([.. head]).EndsWith("\r\n\r\n")) head.Add((byte)stream.ReadByte());
                var lines = Encoding.ASCII.GetString([.. head]).Split("\r\n");
                string Header(string name) => lines.FirstOrDefault(l => l.StartsWith(name + ": ", StringComparison.OrdinalIgnoreCase))?[(name.Length + 2)..] ?? "";
                await stream.ReadExactlyAsync(new byte[int.Parse(Header("Content-Length"))]);
                var path = lines[0].Split(' ')[1];
                lock (requests) requests.Add(path + " " + Header("Authorization"));
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(path.EndsWith("register") ? 200 : status())} X\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            }
        });
        return requests;
    }

    [Fact]
    public async Task Failed_upload_backs_off_and_keeps_the_queue()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        var status = 503;
        var requests = Serve(listener, () => status);
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var config = Config($"http://127.0.0.1:{port}/v1/events");
        using var uploader = new SummaryUploader(config);
        uploader.Enqueue("startup", new { }, DateTimeOffset.UtcNow);
        uploader.Enqueue("shutdown", new { }, DateTimeOffset.UtcNow.AddSeconds(1));

        // The first pump registers and writes the token and the registered.ok marker. It then
        // makes one event upload, which gets 503, and both events stay queued.
        await uploader.PumpAsync(CancellationToken.None);
        Assert.Equal(2, Pending(config).Length);
        Assert.True(File.Exists(Path.Combine(config.DataDirectory, "identity", "registered.ok")));
        var token = File.ReadAllText(config.UploadTokenPath).Trim();
        // The registration entry ends in a space because it carried no Authorization value; the
        // upload carried the stored token as a bearer token.
        Assert.Equal(["/v1/register ", "/v1/events Bearer " + token], requests);

        status = 202;
        // Even with the server now accepting, an immediate retry sends nothing, because the
        // failure started a back-off.
        await uploader.PumpAsync(CancellationToken.None);
        Assert.Equal(2, requests.Count);
        // Waiting 2.1 seconds outlasts the back-off; the next pump makes two more requests and
        // empties the queue.
        await Task.Delay(2100);
        await uploader.PumpAsync(CancellationToken.None);
        Assert.Empty(Pending(config));
        Assert.Equal(4, requests.Count);
    }

    [Fact]
    public async Task Registration_that_fails_on_the_network_backs_off_and_is_tried_again()
    {
        // A port nothing listens on refuses the connection.
        var free = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 picks a free port, and stopping right away leaves it closed for the first
        // pump.
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var config = Config($"http://127.0.0.1:{port}/v1/events");
        var registered = Path.Combine(config.DataDirectory, "identity", "registered.ok");
        using var uploader = new SummaryUploader(config);
        uploader.Enqueue("startup", new { }, DateTimeOffset.UtcNow);

        // Registration fails on the network, so no marker is written.
        await uploader.PumpAsync(CancellationToken.None);
        Assert.False(File.Exists(registered));

        using var listener = new TcpListener(IPAddress.Loopback, port);
        var requests = Serve(listener, () => 202);
        // The server is now up, but registration is in back-off, so this pump sends no request.
        await uploader.PumpAsync(CancellationToken.None);
        Assert.Empty(requests);
        await Task.Delay(2100);
        // After the wait, registration succeeds and the queued event is uploaded.
        await uploader.PumpAsync(CancellationToken.None);
        Assert.True(File.Exists(registered));
        Assert.Empty(Pending(config));
    }
}
