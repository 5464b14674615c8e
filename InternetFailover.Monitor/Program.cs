/*
 * Entry point that picks one of three modes from the command-line arguments, matching flags
 * case-insensitively. With --endpoint-health it prints a JSON health snapshot and exits. With
 * --discover-topology it finds the active IPv4 gateway interface, pings the gateway, traces the
 * route, and prints the discovered topology as JSON. Without either flag it runs as a Windows
 * service that hosts two background workers. The flag checks come first, so either flag stops the
 * host from ever starting.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using InternetFailover.Monitor;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

if (args.Contains("--endpoint-health", StringComparer.OrdinalIgnoreCase))
{
    var snapshot = new EndpointHealthCollector().Capture();
    Console.WriteLine(JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }));
    return 0;
}

if (args.Contains("--discover-topology", StringComparer.OrdinalIgnoreCase))
{
    // Keeps interfaces that are up, not loopback or tunnel, and have both an IPv4 address and an
    // IPv4 gateway, then takes the one with the lowest IPv4 index. Interfaces without IPv4
    // properties sort last via int.MaxValue.
    var active = NetworkInterface.GetAllNetworkInterfaces()
        .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback && x.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
        .Select(x => new { Nic = x, Ip = x.GetIPProperties(), V4 = x.GetIPProperties().GetIPv4Properties() })
        .Where(x => x.Ip.UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork) && x.Ip.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
        .OrderBy(x => x.V4?.Index ?? int.MaxValue)
        .FirstOrDefault();
    // Exit code 2 means no usable interface, which callers can tell apart from code 1, a discovery
    // error.
    if (active is null) { Console.Error.WriteLine("No active IPv4 default-gateway interface was found."); return 2; }
    var gateway = active.Ip.GatewayAddresses.First(g => g.Address.AddressFamily == AddressFamily.InterNetwork).Address;
    var gatewayHealthy = false;
    // A timeout, a failed reply or any exception all leave gatewayHealthy false.
    try { using var ping = new Ping(); var reply = await ping.SendPingAsync(gateway, 1000); gatewayHealthy = reply.Status == IPStatus.Success; } catch { }
    var trace = await PathTraceCollector.TraceAsync("1.1.1.1", 12, 700, CancellationToken.None);
    // The IPv6 trace runs only when the interface has a global (non-link-local) IPv6 address;
    // otherwise null is passed on.
    var traceV6 = active.Ip.UnicastAddresses.Any(x => x.Address.AddressFamily == AddressFamily.InterNetworkV6 && !x.Address.IsIPv6LinkLocal)
        ? await PathTraceCollector.TraceAsync("2606:4700:4700::1111", 12, 700, CancellationToken.None, AddressFamily.InterNetworkV6)
        : null;
    var topology = await TopologyDiscoveryCollector.DiscoverAsync(active.Nic.Name, gateway.ToString(), gatewayHealthy, trace, traceV6, TimeSpan.FromSeconds(2), CancellationToken.None);
    Console.WriteLine(JsonSerializer.Serialize(topology, new JsonSerializerOptions { WriteIndented = true }));
    return topology.Error is null ? 0 : 1;
}

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => { options.ServiceName = "Internet Hotspot Failover"; });
// Registering a singleton and then resolving it for the hosted service makes the running worker
// the same instance other services receive.
builder.Services.AddSingleton<FailoverWorker>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<FailoverWorker>());
builder.Services.AddHostedService<DefinitionUpdateWorker>();

await builder.Build().RunAsync();
return 0;
