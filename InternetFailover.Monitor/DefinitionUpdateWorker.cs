/*
 * Runs a background loop that wakes every five seconds and runs a definition check and apply,
 * either when a request file exists or when an automatic check is due. The request file is deleted
 * before the check runs, and any two attempts are at least 30 seconds apart. File I/O and access
 * errors push the next automatic check back fifteen minutes.
 */
using InternetFailover.Core;
using Microsoft.Extensions.Hosting;

namespace InternetFailover.Monitor;

internal sealed class DefinitionUpdateWorker : BackgroundService{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken){
        var now = DateTimeOffset.UtcNow;
        // The first automatic check can run 5 to 30 seconds after start, even if the stored status
        // is fresh.
        var nextAutomatic = now.AddSeconds(System.Random.Shared.Next(5, 31));
        var lastAttempt = DateTimeOffset.MinValue;
        while(!stoppingToken.IsCancellationRequested){
            try{
                now = DateTimeOffset.UtcNow;
                var status = DefinitionUpdater.ReadStatus();
                var requested = File.Exists(DefinitionUpdater.RequestPath);
                // An automatic check needs the scheduled time to have passed plus one of these: an
                // error state, no recorded check, or a last check more than 24 hours old.
                var due = now >= nextAutomatic && (status.State == "error" || status.LastCheckedUtc is null || now - status.LastCheckedUtc.Value > TimeSpan.FromHours(24));
                if((requested || due) && now - lastAttempt >= TimeSpan.FromSeconds(30)){
                    // Deleting the request file first means a single request triggers only one
                    // check.
                    if(requested) File.Delete(DefinitionUpdater.RequestPath);
                    lastAttempt = now;
                    var result = await DefinitionUpdater.CheckAndApplyAsync(stoppingToken);
                    // After an error, the next check is 15 minutes away; otherwise it is 24 hours
                    // plus up to 120 random minutes away.
                    nextAutomatic = now.Add(result.State == "error" ? TimeSpan.FromMinutes(15) : TimeSpan.FromHours(24) + TimeSpan.FromMinutes(System.Random.Shared.Next(0, 121)));
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (IOException){ now = DateTimeOffset.UtcNow; nextAutomatic = now.AddMinutes(15); lastAttempt = DateTimeOffset.UtcNow; }
            catch (UnauthorizedAccessException){ now = DateTimeOffset.UtcNow; nextAutomatic = now.AddMinutes(15); lastAttempt = DateTimeOffset.UtcNow; }
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
    }
}
