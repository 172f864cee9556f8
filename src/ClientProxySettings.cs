/*
 * Stores the proxy mode in one file, proxy-mode-v1, under the given root. Load falls back to
 * FollowSystem when the file is missing, is a reparse point, cannot be read or holds unknown text,
 * but it throws for a blank root. Save writes a uniquely named temporary file with write-through
 * and then moves it over the target, so the setting is replaced in one move instead of being
 * rewritten in place. The finally block removes the temporary file if the move did not happen.
 */
using System.Text;

namespace Wallpaper.Client;

internal static class ClientProxySettings
{
    internal const string FileName = "proxy-mode-v1";

    public static ClientProxyMode Load(string appDataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appDataRoot);
        var path = Path.Combine(appDataRoot, FileName);
        try
        {
            // A reparse point is treated like a missing file, so a link is never read.
            if (!File.Exists(path) || File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            {
                return ClientProxyMode.FollowSystem;
            }

            var value = File.ReadAllText(path, Encoding.UTF8);
            return ClientProxyModeValue.TryParse(value, out var mode)
                ? mode
                : ClientProxyMode.FollowSystem;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return ClientProxyMode.FollowSystem;
        }
    }

    public static void Save(string appDataRoot, ClientProxyMode mode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appDataRoot);
        var serialized = ClientProxyModeValue.Serialize(mode);
        Directory.CreateDirectory(appDataRoot);
        var path = Path.Combine(appDataRoot, FileName);
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException("网络连接设置不能是符号链接。");
        }
        // The leading dot and the GUID give each save its own temporary name, and CreateNew throws
        // instead of reusing an existing file.
        var temporaryPath = Path.Combine(appDataRoot, $".{FileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.WriteLine(serialized);
            }

            // Overwrite replaces the earlier setting; if the move throws, the finally block still
            // removes the temporary file.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temporary path is gone, and this Delete does
                // nothing.
                File.Delete(temporaryPath);
            }
            catch
            {
                // 临时文件清理不能覆盖真实的保存错误。
            }
        }
    }
}
