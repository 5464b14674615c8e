namespace InternetFailover.Core;

/// <summary>
/// The machine-wide data layout shared by the service, the report and the status app. The
/// service's default DataDirectory is Root, so its identity/, queue/ and diagnostics/ folders are
/// the ones named here.
/// </summary>
public static class AppPaths
{
    public static string Root { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "InternetFailover");
    public static string Definitions => Path.Combine(Root, "definitions");
    public static string Diagnostics => Path.Combine(Root, "diagnostics");
    public static string Queue => Path.Combine(Root, "queue");
    public static string Identity => Path.Combine(Root, "identity");
    public static string DeviceId => Path.Combine(Identity, "device-id.txt");
    public static string UploadToken => Path.Combine(Identity, "upload.token");
    /// <summary>Written beside the upload token once registration succeeded.</summary>
    public static string Registered => Path.Combine(Identity, "registered.ok");
    public static string ReceiverLocation => Path.Combine(Root, "receiver-location.json");
}

public static class AppDataMigration
{
    /// <summary>Data root of releases that kept everything under one folder on the system drive.</summary>
    const string LegacyRoot = @"C:\InternetFailover";

    /// <summary>
    /// Creates the data root's folders and copies identity files from the legacy root where the
    /// new root lacks them; existing files are never overwritten.
    /// </summary>
    public static void EnsureAndMigrate()
    {
        foreach (var directory in new[] { AppPaths.Root, AppPaths.Identity, AppPaths.Queue, AppPaths.Diagnostics, AppPaths.Definitions })
            Directory.CreateDirectory(directory);
        if (!Directory.Exists(LegacyRoot)) return;
        Copy(Path.Combine(LegacyRoot, "identity", "device-id.txt"), AppPaths.DeviceId);
        Copy(Path.Combine(LegacyRoot, "upload.token"), AppPaths.UploadToken);
        Copy(Path.Combine(LegacyRoot, "registered.ok"), AppPaths.Registered);
    }

    static void Copy(string from, string to)
    {
        if (File.Exists(from) && !File.Exists(to)) File.Copy(from, to);
    }
}

public static class AtomicJsonFile
{
    /// <summary>Reads the whole file, refusing one larger than maximumBytes.</summary>
    public static byte[] Read(string path, int maximumBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length > maximumBytes) throw new InvalidDataException($"{Path.GetFileName(path)} is larger than {maximumBytes} bytes.");
        var bytes = new byte[stream.Length];
        int total = 0, read;
        while (total < bytes.Length && (read = stream.Read(bytes, total, bytes.Length - total)) > 0) total += read;
        if (total < bytes.Length) Array.Resize(ref bytes, total);
        return bytes;
    }

    /// <summary>
    /// Writes beside the target and then replaces it, so a reader sees the old file or the new
    /// one, never a partly written one.
    /// </summary>
    public static void Write(string path, string json)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, json, new System.Text.UTF8Encoding(false));
        try
        {
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
