/*
 * Recognises USB receivers by hardware ID and decides whether their driver needs attention or
 * repair. ReadinessWarning and Plan both skip devices that HardwareKey rejects and devices using
 * the usbccgp service. Plan groups the remaining devices by key and returns one target per key
 * that holds a code-28 device with no service, and Arguments turns a target into command-line
 * arguments.
 */
using System.Text.RegularExpressions;
namespace InternetFailover.Core;
public sealed record ReceiverUsbDevice(string Id, string Service, int ErrorCode);
public sealed record ReceiverDriverTarget(string Pid, bool Composite, bool RepairAllowed);
public static class ReceiverDriverPolicy
{
    public static bool CanRepair(bool isSystem, bool isAdministrator) => isSystem || isAdministrator;
    public static string? ReadinessWarning(IEnumerable<ReceiverUsbDevice> devices)
    {
        var receiver = devices.FirstOrDefault(d => HardwareKey(d.Id)!=null && !d.Service.Equals("usbccgp",StringComparison.OrdinalIgnoreCase) && d.ErrorCode!=0);
        return receiver == null ? null : receiver.ErrorCode == 28 ? "USB receiver detected - driver missing (Windows code 28). Receiver setup needs attention; this is not an antenna fault." : $"USB receiver detected - Windows device error {receiver.ErrorCode}. Receiver setup needs attention.";
    }
    public static string? HardwareKey(string id)
    {
        // An interface suffix other than &MI_00 fails the match because a backslash must follow.
        // For example, an ID with PID_2838&MI_00\ gives "2838:0", and one with PID_2832\ gives
        // "2832:whole".
        var m=Regex.Match(id,@"^USB\\VID_0BDA&PID_(2832|2838)(&MI_00)?\\",RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant()+(m.Groups[2].Success?":0":":whole") : null;
    }
    public static ReceiverDriverTarget[] Plan(IEnumerable<ReceiverUsbDevice> devices)
    {
        var all=devices.ToArray();
        // A whole-device entry is dropped when any listed ID starts with its first two path
        // segments plus &MI_, so a device that has interfaces is planned through its interface.
        return all.Where(d=>HardwareKey(d.Id)!=null).Where(d=>!d.Service.Equals("usbccgp",StringComparison.OrdinalIgnoreCase))
          .Where(d=>d.Id.Contains("&MI_",StringComparison.OrdinalIgnoreCase) || !all.Any(child=>child.Id.StartsWith(d.Id.Split('\\')[0]+"\\"+d.Id.Split('\\')[1]+"&MI_",StringComparison.OrdinalIgnoreCase)))
          .GroupBy(d=>HardwareKey(d.Id)!)
          .Where(g=>g.Any(d=>d.ErrorCode==28&&string.IsNullOrEmpty(d.Service)))
          .Select(g=>new ReceiverDriverTarget(g.Key[..4],g.Key.EndsWith(":0"),g.All(d=>d.ErrorCode==28&&string.IsNullOrEmpty(d.Service))))
          .ToArray();
    }
    public static string[] Arguments(ReceiverDriverTarget target,string destination)=>new[]{"--vid","0x0BDA","--pid","0x"+target.Pid,"--type","0","--silent","--name","RTL2832U","--dest",destination}.Concat(target.Composite?new[]{"--iid","0"}:Array.Empty<string>()).ToArray();
}
