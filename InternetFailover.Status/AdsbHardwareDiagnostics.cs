/*
 * Builds a three-line text report on a USB receiver. The first line describes the first present
 * device that matches the query and has a hardware key, skipping any served by the usbccgp driver.
 * The second line shows whether a dump1090 process is running and whether ports 30003 and 30005
 * have TCP listeners. The third line summarises message activity from the two snapshots. Any
 * exception collapses the whole report into one "unavailable" line carrying the exception message.
 */
using InternetFailover.Core;
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace InternetFailover.Status;internal static class AdsbHardwareDiagnostics{public static string Describe(AdsbSnapshot s,BeastSnapshot beast){try{string name="Not detected",mfg="",serial="",driver="";using(var d=new ManagementObjectSearcher("SELECT Name,Manufacturer,PNPDeviceID,Service FROM Win32_PnPEntity WHERE Present = TRUE AND (PNPDeviceID LIKE 'USB\\\\VID_0BDA&PID_2838%' OR PNPDeviceID LIKE 'USB\\\\VID_0BDA&PID_2832%')"))using(var r=d.Get())foreach(ManagementObject o in r){using var owned=o;if(ReceiverDriverPolicy.HardwareKey($"{o["PNPDeviceID"]}")==null)continue;
// Entries bound to the usbccgp service are passed over, so the loop keeps looking for another
// matching entry with a different driver.
if($"{o["Service"]}".Equals("usbccgp",System.StringComparison.OrdinalIgnoreCase))continue;
name=o["Name"]?.ToString()??"RTL-SDR";
// The serial is the last backslash-separated segment of the device ID, so "A\B\C" yields "C".
mfg=o["Manufacturer"]?.ToString()??"";serial=$"{o["PNPDeviceID"]}".Split('\\').LastOrDefault()??"";driver=o["Service"]?.ToString()??"";break;}bool decoder=Process.GetProcessesByName("dump1090").Length>0;
var listeners=IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(x=>x.Port).ToHashSet();
// The name remains "Not detected" only when no entry survived both filters, which selects the
// short line.
string dongle=name=="Not detected"?"USB dongle: not detected":$"USB dongle: {name} | {mfg} | serial {serial} | {driver} driver";
string decode=$"Decoder: {(decoder?"dump1090 running":"not running")} | SBS 30003: {(listeners.Contains(30003)?"listening":"closed")} | Beast 30005: {(listeners.Contains(30005)?"listening":"closed")}";
string sbsActivity=s.LastMessageUtc is DateTime x?$"last SBS {x.ToLocalTime():T}":"no SBS messages yet";
string beastActivity=beast.Bytes>0? $"Beast bytes {beast.Bytes:N0}, last {beast.LastDataUtc?.ToLocalTime():T}":"no Beast bytes yet";
// When no SBS messages are counted, this line reports Beast byte activity instead. If Bytes is
// positive but LastDataUtc is null, the time part renders empty.
string signal=s.TotalMessages>0?$"Messages since launch: {s.TotalMessages:N0} | {sbsActivity} | last aircraft {s.LastAircraft}":$"Signal data: {beastActivity} — check antenna/cable if this remains zero";
return dongle+Environment.NewLine+decode+Environment.NewLine+signal;}catch(Exception ex){return "Receiver diagnostics unavailable: "+ex.Message;}} }
