using System.Net;
using InternetFailover.Monitor;
using Xunit;

namespace InternetFailover.Tests;

public class UploaderTests
{
    static FailoverConfig Config(string? endpoint, int queueMegabytes = 64)
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(data, "identity"));
        return new FailoverConfig { DataDirectory = data, UploadEndpoint = endpoint, UploadTokenPath = Path.Combine(data, "identity", "upload.token"), UploadQueueMaxMegabytes = queueMegabytes };
    }

    static string[] Pending(FailoverConfig config) => Directory.GetFiles(Path.Combine(config.DataDirectory, "queue", "pending"), "*.json").Order().ToArray();

    [Fact]
    public void Queue_takes_only_eligible_events_and_drops_the_oldest_past_its_cap()
    {
        var config = Config("https://collector.example/v1/events", 1);
        using var uploader = new SummaryUploader(config);
        uploader.Enqueue("observation", new { }, DateTimeOffset.UtcNow);
        Assert.Empty(Pending(config));
        var start = DateTimeOffset.UtcNow;
        for (var i = 0; i < 3; i++) uploader.Enqueue("startup", new { filler = new string('x', 400_000), i }, start.AddSeconds(i));
        var kept = Pending(config);
        Assert.Equal(2, kept.Length);
        Assert.Contains("\"i\":1", File.ReadAllText(kept[0]));

        var none = Config(null);
        using var disabled = new SummaryUploader(none);
        disabled.Enqueue("startup", new { }, DateTimeOffset.UtcNow);
        Assert.Empty(Pending(none));
    }

    [Fact]
    public async Task Failed_upload_backs_off_and_keeps_the_queue()
    {
        using var listener = new HttpListener();
        var port = new Random().Next(20000, 60000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var status = 503;
        var requests = new List<string>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                lock (requests) requests.Add(context.Request.Url!.AbsolutePath + " " + context.Request.Headers["Authorization"]);
                context.Response.StatusCode = context.Request.Url!.AbsolutePath.EndsWith("register") ? 200 : status;
                context.Response.Close();
            }
        });
        var config = Config($"http://127.0.0.1:{port}/v1/events");
        using var uploader = new SummaryUploader(config);
        uploader.Enqueue("startup", new { }, DateTimeOffset.UtcNow);
        uploader.Enqueue("shutdown", new { }, DateTimeOffset.UtcNow.AddSeconds(1));

        await uploader.PumpAsync(CancellationToken.None);
        Assert.Equal(2, Pending(config).Length);
        Assert.True(File.Exists(Path.Combine(config.DataDirectory, "identity", "registered.ok")));
        var token = File.ReadAllText(config.UploadTokenPath).Trim();
        Assert.Equal(["/v1/register ", "/v1/events Bearer " + token], requests);

        status = 202;
        await uploader.PumpAsync(CancellationToken.None);
        Assert.Equal(2, requests.Count);
        await Task.Delay(2100);
        await uploader.PumpAsync(CancellationToken.None);
        Assert.Empty(Pending(config));
        Assert.Equal(4, requests.Count);
    }
}
