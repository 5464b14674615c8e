/*
 * Verifies that a file carries a valid Authenticode signature and that its signing certificate
 * names one fixed organization, throwing InvalidDataException otherwise. The two nested classes
 * mirror the native WinTrust structures. RequireTrustedPublisher copies the file structure into
 * unmanaged memory, passes it to WinVerifyTrust, and only then reads the certificate.
 */
using System.Runtime.InteropServices;using System.Security.Cryptography.X509Certificates;namespace InternetFailover.Status;static class AuthenticodeVerifier{
static readonly Guid ActionGenericVerifyV2=new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");[DllImport("wintrust.dll",CharSet=CharSet.Unicode,ExactSpelling=true)]static extern int WinVerifyTrust(nint hwnd,ref Guid action,[In,Out]WinTrustData data);
/// <summary>
/// Sequential layout and field order must match the native file structure, so reordering fields
/// breaks the call; the path string lives in unmanaged memory until Dispose.
/// </summary>
[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]sealed class WinTrustFileInfo:IDisposable{readonly uint size=(uint)Marshal.SizeOf<WinTrustFileInfo>();nint path;readonly nint file=IntPtr.Zero,known=IntPtr.Zero;internal WinTrustFileInfo(string p){path=Marshal.StringToCoTaskMemUni(p);}public void Dispose(){if(path!=IntPtr.Zero){Marshal.FreeCoTaskMem(path);path=IntPtr.Zero;}}}
/// <summary>
/// The constructor copies the file structure, including its path pointer, into unmanaged memory, so
/// that structure must not be disposed before the WinVerifyTrust call.
/// </summary>
[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]sealed class WinTrustData:IDisposable{readonly uint size=(uint)Marshal.SizeOf<WinTrustData>();readonly nint policy=IntPtr.Zero,sip=IntPtr.Zero;readonly uint uiChoice=2,revocationChecks=0,unionChoice=1;nint fileInfo;readonly uint stateAction=0;readonly nint stateData=IntPtr.Zero,urlReference=IntPtr.Zero;readonly uint provFlags=0x1000,uiContext=0;internal WinTrustData(WinTrustFileInfo f){fileInfo=Marshal.AllocCoTaskMem(Marshal.SizeOf(f));Marshal.StructureToPtr(f,fileInfo,false);}public void Dispose(){if(fileInfo!=IntPtr.Zero){Marshal.FreeCoTaskMem(fileInfo);fileInfo=IntPtr.Zero;}}}
 /// <summary>
 /// Any nonzero result from WinVerifyTrust rejects the file; the subject is then split on commas,
 /// so "CN=A, O=B" yields "O=B" after trimming, and that part is compared ignoring case.
 /// </summary>
 internal static void RequireTrustedPublisher(string path){using var info=new WinTrustFileInfo(path);using var trust=new WinTrustData(info);var action=ActionGenericVerifyV2;if(WinVerifyTrust(new IntPtr(-1),ref action,trust)!=0)throw new InvalidDataException("The update does not have a trusted Authenticode signature.");using var cert=new X509Certificate2(X509Certificate.CreateFromSignedFile(path));if(!cert.SubjectName.Name.Split(',').Any(x=>x.Trim().Equals("O=Northwind Relay Company",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("The update publisher is not Northwind Relay Company.");}
}
