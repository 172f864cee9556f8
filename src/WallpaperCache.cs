/*
 * Builds the cache path for a wallpaper image from its id, the first 12 hash characters and an
 * extension taken from the file name, or from the content type with .jpg as the fallback.
 */
using System.IO;
using Wallpaper.Shared;

namespace Wallpaper.Client;

public static class WallpaperCache
{
    public static string PathFor(WallpaperMetadataResponse metadata)
    {
        var extension = Path.GetExtension(metadata.FileName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = metadata.ContentType.ToLowerInvariant() switch
            {
                "image/png" => ".png",
                "image/bmp" => ".bmp",
                "image/webp" => ".webp",
                _ => ".jpg",
            };
        }

        return Path.Combine(ClientPaths.WallpaperCache, $"{metadata.Id}-{metadata.Sha256[..12]}{extension}");
    }
}
