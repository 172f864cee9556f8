/*
 * Builds the local cache path for a downloaded update package after checking that the update info
 * is complete, naming the file from the sanitized version, the first 12 hash characters and an
 * extension taken from the file name or, failing that, the content type.
 */
using System.IO;
using System.Linq;
using Wallpaper.Shared;

namespace Wallpaper.Client;

public static class UpdateCache
{
    public static string PathFor(SoftwareUpdateResponse update)
    {
        if (!update.IsUpdateAvailable || string.IsNullOrWhiteSpace(update.Version) || string.IsNullOrWhiteSpace(update.FileName) || string.IsNullOrWhiteSpace(update.Sha256))
        {
            throw new InvalidOperationException("服务器更新信息不完整。");
        }

        var extension = Path.GetExtension(update.FileName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = update.ContentType?.ToLowerInvariant() switch
            {
                "application/zip" => ".zip",
                "application/x-msdownload" => ".exe",
                "application/x-msi" => ".msi",
                _ => ".bin",
            };
        }

        // Each invalid file-name character becomes '-', so version 1.2/3 gives 1.2-3-<first 12
        // hash characters>.zip; Sha256 needs at least 12 characters or the range throws.
        var safeVersion = SafeFileName(update.Version);
        return Path.Combine(ClientPaths.UpdateCache, $"{safeVersion}-{update.Sha256[..12]}{extension}");
    }

    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return string.Concat(value.Select(ch => invalid.Contains(ch) ? '-' : ch));
    }
}
