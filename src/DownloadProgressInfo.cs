/*
 * Immutable pairing of a download percentage with a rate in bytes per second.
 */
namespace Wallpaper.Client;

public sealed record DownloadProgressInfo(int Percent, double BytesPerSecond);
