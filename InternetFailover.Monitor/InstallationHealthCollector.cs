/*
 * Builds a snapshot of installation health: version and signature evidence for the program's own
 * binaries in its base directory, host OS and architecture, existence checks for shared state
 * files and feeder folders, and the feeder agent's binary evidence. For the device identity and
 * upload token files only their presence is recorded, never their contents.
 */
using InternetFailover.Core;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace InternetFailover.Monitor;

/// <summary>Reports non-secret installation settings and binary identity evidence.</summary>
internal static class InstallationHealthCollector
{
    internal static object Capture()
    {
        // Only top-level files starting with the product prefix and ending in .exe or .dll are
        // listed, at most 20 of them.
        var files = Directory.EnumerateFiles(AppContext.BaseDirectory, "InternetFailover.*", SearchOption.TopDirectoryOnly)
            .Where(x => Path.GetExtension(x) is ".exe" or ".dll").Take(20)
            .Select(x =>
            {
                var info = FileVersionInfo.GetVersionInfo(x);
                bool signed;
                try
                {
                    // Signed means a signer certificate could be extracted; any exception, such as
                    // the one for an unsigned file, gives false.
                    using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(x));
                    signed = true;
                }
                catch
                {
                    signed = false;
                }
                return new { File = Path.GetFileName(x), Version = info.ProductVersion ?? info.FileVersion ?? "unknown", AuthenticodeSigned = signed };
            }).ToArray();
        return new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Agent = typeof(InstallationHealthCollector).Assembly.GetName().Version?.ToString(3) ?? "unknown",
            OsVersion = Environment.OSVersion.VersionString,
            Architecture = RuntimeInformation.OSArchitecture.ToString(),
            State = new
            {
                SharedRoot = AppPaths.Root,
                StateDirectory = Directory.Exists(AppPaths.Root),
                DeviceIdentity = File.Exists(AppPaths.DeviceId),
                UploadToken = File.Exists(AppPaths.UploadToken),
                FeederRoot = Directory.Exists(@"C:\InternetFailover"),
                FeederIdentity = !Directory.Exists(@"C:\InternetFailover") || File.Exists(AppPaths.DeviceId),
                ReceiverRegistry = File.Exists(@"C:\ProgramData\WelmeRen\receivers.json")
            },
            Artifacts = files,
            FeederAgent = FeederDiagnostics.Agent()
        };
    }
}
