/*
 * Describes the machine and each network adapter that is not loopback or tunnel, serializes that
 * description to JSON and hashes it with SHA-256. The lowercase hex result changes whenever any
 * captured field changes. Adapters are sorted by Id, so an unchanged set of adapters yields the
 * same JSON and the same fingerprint. The snapshot returns the fingerprint together with the
 * object that was hashed.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;

namespace InternetFailover.Monitor;

static class EnvironmentInventoryCollector
{
    /// <summary>
    /// The inventory here is the exact anonymous object whose serialized form produced the
    /// fingerprint.
    /// </summary>
    internal sealed record Snapshot(string Fingerprint, object Inventory);

    public static Snapshot Capture(EndpointHealthCollector.Hardware? hardware = null)
    {
        // Ordinal ordering by Id keeps the adapter array order stable between calls, whatever
        // order the system lists them in.
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .OrderBy(x => x.Id, StringComparer.Ordinal)
            .Select(x =>
            {
                var props = x.GetIPProperties();
                // Only counts of addresses, gateways and DNS servers are kept, not the addresses
                // themselves. Speed is cut to whole Mbps by integer division, so 999_999 becomes 0
                // and 1_000_000_000 becomes 1000.
                return new
                {
                    name = x.Name,
                    description = x.Description,
                    type = x.NetworkInterfaceType.ToString(),
                    status = x.OperationalStatus.ToString(),
                    speedMbps = Math.Max(0, x.Speed / 1_000_000),
                    ipv4Addresses = props.UnicastAddresses.Count(a => a.Address.AddressFamily == AddressFamily.InterNetwork),
                    ipv6Addresses = props.UnicastAddresses.Count(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6),
                    gatewayCount = props.GatewayAddresses.Count,
                    dnsServerCount = props.DnsAddresses.Count
                };
            })
            .ToArray();

        // The hardware argument is included as passed, so a call without it (null) yields a
        // different fingerprint from one with it. The version is limited to three parts, or
        // "unknown" when the assembly has none.
        var inventory = new
        {
            schemaVersion = 1,
            platform = "windows-passive",
            confidence = "observed",
            machineName = Environment.MachineName,
            appVersion = typeof(EnvironmentInventoryCollector).Assembly.GetName().Version?.ToString(3) ?? "unknown",
            osDescription = RuntimeInformation.OSDescription,
            osArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            runtime = RuntimeInformation.FrameworkDescription,
            hardware,
            adapters
        };

        string canonical = JsonSerializer.Serialize(inventory);
        // Produces 64 lowercase hex characters from the UTF-8 bytes of the JSON text.
        string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
        return new Snapshot(fingerprint, inventory);
    }
}
