/*
 * Checks update metadata and downloaded installers before an update is offered or run. Parse reads
 * the metadata JSON, throws InvalidDataException on any failed check and returns an offer only for
 * a newer version. RequireConsent then blocks unsigned offers unless the user approved them.
 * VerifyPayloadAsync checks the downloaded file's length and SHA-256 against the offer.
 */
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace InternetFailover.Status;

internal sealed record UpdateOffer(Version Version, string Url, string Sha256, string Notes, bool Unsigned, long ExpectedBytes);

internal static class ManualUpdatePolicy
{
    /// <summary>
    /// 256 × 1024 × 1024 bytes, a ceiling shared by the metadata check and the file check.
    /// </summary>
    internal const long MaximumInstallerBytes = 268_435_456;

    internal static UpdateOffer? Parse(string json, Version installed)
    {
        // The text length is checked before parsing so that oversized input is rejected without
        // building a document.
        if (json.Length > 16_384)
        {
            throw new InvalidDataException("Update metadata exceeds its size limit.");
        }

        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (!Version.TryParse(root.GetProperty("version").GetString(), out Version? latest))
        {
            throw new InvalidDataException("Invalid update version.");
        }

        string download = root.GetProperty("url").GetString() ?? "";
        // The address must equal the one built from the parsed version, so metadata "1.2.3" must
        // give exactly ".../InternetHealthIQ-Setup-1.2.3.exe" and no other host or file.
        if (download != $"https://updates.example/download/InternetHealthIQ-Setup-{latest}.exe")
        {
            throw new InvalidDataException("Unexpected update download address.");
        }

        string sha256 = root.GetProperty("sha256").GetString() ?? "";
        // 64 hex characters hold a 32-byte SHA-256 digest; either letter case passes here because
        // the later comparison ignores case.
        if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Invalid update checksum.");
        }

        long bytes = root.GetProperty("bytes").GetInt64();
        if (bytes < 1 || bytes > MaximumInstallerBytes)
        {
            throw new InvalidDataException("Invalid update size.");
        }

        bool unsigned = root.GetProperty("unsigned").GetBoolean();
        // A missing or null "notes" becomes an empty string.
        string notes = root.TryGetProperty("notes", out JsonElement element) ? element.GetString() ?? "" : "";
        if (notes.Length > 2_000)
        {
            throw new InvalidDataException("Update notes too long.");
        }

        // Version comparison is numeric, so 1.10 is newer than 1.9; an equal or older version
        // yields null.
        return latest > installed ? new UpdateOffer(latest, download, sha256, notes, unsigned, bytes) : null;
    }

    internal static void RequireConsent(UpdateOffer offer, bool unsignedApproved)
    {
        if (offer.Unsigned && !unsignedApproved)
        {
            throw new InvalidOperationException("Unsigned update requires explicit approval.");
        }
    }

    internal static async Task VerifyPayloadAsync(string path, UpdateOffer offer, CancellationToken token)
    {
        using FileStream stream = File.OpenRead(path);
        // Offers from Parse always carry at least one expected byte, so for them the length must
        // match exactly.
        if (stream.Length < 1 || stream.Length > MaximumInstallerBytes ||
            offer.ExpectedBytes > 0 && stream.Length != offer.ExpectedBytes)
        {
            throw new InvalidDataException("Update size verification failed.");
        }

        byte[] digest = await SHA256.HashDataAsync(stream, token);
        // Convert.ToHexString returns uppercase, so the comparison ignores case.
        if (!Convert.ToHexString(digest).Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Update checksum verification failed.");
        }
    }
}
