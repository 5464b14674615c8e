/*
 * Turns an installation identity into a fixed delay, so the same identity gets the same number of
 * seconds, from zero up to the maximum.
 */
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InternetFailover.Core;

public static class DiscoverySchedule
{
    public static int InitialDelaySeconds(string identity, int maximum) => StableJitterSeconds(identity, Math.Min(30, maximum));
    public static int StableJitterSeconds(string installationIdentity, int maximum)
    {
        if (maximum <= 0) return 0;
        uint bucket = BitConverter.ToUInt32(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(installationIdentity)), 0);
        // For a maximum of 30, the value is taken modulo 31, giving 0 to 30.
        return (int)(bucket % (uint)(maximum + 1));
    }
}
