/*
 * Decides whether internet traffic leaves through a VPN. It combines default IPv4 routes parsed
 * from `route.exe print -4`, the IPv4 addresses of interfaces whose name or description contains
 * the fragment, the first responding trace hop, and a public IPv4 from the caller's lookup. A
 * public IP equal to the expected exit takes precedence over the hop test. Any exception yields an
 * "Unknown" path with the exception type and message.
 */
using System.Diagnostics; using System.Net;using System.Net.NetworkInformation;using System.Net.Sockets;using System.Text.RegularExpressions;
namespace InternetFailover.Monitor;internal static partial class RouteAttributionCollector
{
 public static async Task<Result> ReadAsync(string vpnNameFragment,string expectedVpnPublicIp,PathTraceCollector.Result trace,Func<CancellationToken,Task<string>> publicIp,CancellationToken token)
 { try{
  var defaults=await Defaults(token);
  var vpns=NetworkInterface.GetAllNetworkInterfaces().Where(x=>x.Name.Contains(vpnNameFragment,StringComparison.OrdinalIgnoreCase)||x.Description.Contains(vpnNameFragment,StringComparison.OrdinalIgnoreCase)).Select(x=>new VpnInterface(x.Name,x.OperationalStatus==OperationalStatus.Up,x.GetIPProperties().UnicastAddresses.Where(a=>a.Address.AddressFamily==AddressFamily.InterNetwork).Select(a=>a.Address.ToString()).ToArray())).ToArray();
  // A null trace gives a null hop; otherwise the lowest-TTL hop that responded is used.
  string?first=trace?.Hops.OrderBy(x=>x.Ttl).FirstOrDefault(x=>x.Responded)?.Address;
  var ip=await publicIp(token);
  var vpnIps=vpns.SelectMany(v=>v.Ipv4Addresses);
  // A blank expected IP never matches.
  bool ipVpn=!string.IsNullOrWhiteSpace(expectedVpnPublicIp)&&ip==expectedVpnPublicIp;
  bool hop=first!=null&&vpnIps.Any(v=>SameSlash16(v,first));
  var path=ipVpn||hop?"VPN":"DirectOrUnknown";
  var basis=ipVpn?"public IPv4 matches configured dedicated VPN exit":hop?"trace first hop shares VPN interface prefix":"no positive VPN-path evidence";
  return new(defaults,vpns,first,ip,path,basis,null);
 }catch(Exception e){return new(Array.Empty<DefaultRoute>(),Array.Empty<VpnInterface>(),null,null,"Unknown","collector error",e.GetType().Name+": "+e.Message);}}
 private static async Task<DefaultRoute[]> Defaults(CancellationToken token)
 {using var p=Process.Start(new ProcessStartInfo("route.exe","print -4"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=true,RedirectStandardError=true})??throw new InvalidOperationException("Could not start route.exe");
 // Output is read to the end before waiting for exit. Only lines the regex accepts are kept, so
 // "On-link" gateways are dropped, and sorting puts the lowest metric first.
 var output=await p.StandardOutput.ReadToEndAsync(token);await p.WaitForExitAsync(token);var list=new List<DefaultRoute>();foreach(var line in output.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries)){var m=DefaultRegex().Match(line);if(m.Success)list.Add(new(m.Groups[1].Value,m.Groups[2].Value,int.Parse(m.Groups[3].Value)));}return list.OrderBy(x=>x.Metric).ToArray();}
 /// <summary>
 /// Octets are compared as text, and anything that is not four dot-separated parts returns false.
 /// </summary>
 private static bool SameSlash16(string a,string b){var x=a.Split('.');var y=b.Split('.');return x.Length==4&&y.Length==4&&x[0]==y[0]&&x[1]==y[1];}
 [GeneratedRegex(@"^\s*0\.0\.0\.0\s+0\.0\.0\.0\s+(\d+(?:\.\d+){3})\s+(\d+(?:\.\d+){3})\s+(\d+)\s*$")]private static partial Regex DefaultRegex();
 internal sealed record DefaultRoute(string Gateway,string InterfaceAddress,int Metric);
 internal sealed record VpnInterface(string Name,bool Up,string[] Ipv4Addresses);
 internal sealed record Result(IReadOnlyList<DefaultRoute> DefaultRoutes,IReadOnlyList<VpnInterface> VpnInterfaces,string? TraceFirstHop,string? PublicIpv4,string EffectivePath,string Basis,string? Error);
}
