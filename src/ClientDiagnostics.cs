/*
 * Appends timestamped, single-line events to client.log under the app data folder and swallows
 * every failure there. The Sync lock runs directory creation, rotation and the append as one step
 * within the process. Before each append, a file over 1 MiB is moved to client.log.1, which keeps
 * at most one backup. Every event and detail passes through Sanitize, which flattens newlines,
 * redacts secrets and then truncates.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Wallpaper.Client;

internal static class ClientDiagnostics
{
    private static readonly object Sync = new();
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// This is 1,048,576 bytes. The size is checked before the append, so the file can go past it
    /// by one line before it rotates.
    /// </summary>
    private const int MaxLogBytes = 1024 * 1024;

    /// <summary>
    /// Replaces "name: value" or "name=value" pairs with name=[REDACTED_SECRET]; the value ends at
    /// whitespace, comma or semicolon, and a "Bearer " scheme before it is redacted with it.
    /// </summary>
    private static readonly Regex SecretPattern = new(
        @"(?i)\b(authorization|bearer|token|access[_-]?token|refresh[_-]?token|handoff[_-]?ticket|license(?:code)?)\b\s*[:=]\s*(?:bearer\s+)?[^\s,;]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The "?name=" or "&amp;name=" prefix is kept and the value up to &amp;, # or whitespace is
    /// replaced, so "?ticket=abc&amp;x=1" becomes "?ticket=[REDACTED_SECRET]&amp;x=1".
    /// </summary>
    private static readonly Regex QuerySecretPattern = new(
        @"(?i)([?&](?:token|access[_-]?token|handoff[_-]?ticket|ticket|license(?:code)?|key)=)[^&#\s]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string LogFilePath
    {
        get
        {
            // AppDataRoot creates its folder and can throw; the fallback builds the default path
            // without touching the disk.
            try
            {
                return Path.Combine(ClientPaths.AppDataRoot, "logs", "client.log");
            }
            catch
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    AppBrand.AppDataDirectoryName,
                    "logs",
                    "client.log");
            }
        }
    }

    public static void Log(string eventName, string? details = null)
    {
        try
        {
            var safeEvent = Sanitize(eventName);
            var safeDetails = string.IsNullOrWhiteSpace(details)
                ? string.Empty
                : " " + Sanitize(details);
            // The timestamp uses the round-trip "O" format in UTC, and the pid tells apart lines
            // from processes that write to the same file.
            var line = $"[{DateTimeOffset.UtcNow:O}] pid={Environment.ProcessId} " +
                $"{safeEvent}{safeDetails}{Environment.NewLine}";
            var path = LogFilePath;
            lock (Sync)
            {
                var directory = Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    return;
                }

                Directory.CreateDirectory(directory);
                RotateIfNeeded(path);
                File.AppendAllText(path, line, Utf8NoBom);
            }
        }
        catch
        {
            // 诊断日志不能影响播放、激活或退出流程。
        }
    }

    public static void LogException(string eventName, Exception exception)
    {
        // Only the exception type and message are logged, not the stack trace or inner exceptions.
        Log(eventName, exception.GetType().Name + ": " + exception.Message);
    }

    public static void OpenLogDirectory()
    {
        try
        {
            var directory = Path.GetDirectoryName(LogFilePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            Directory.CreateDirectory(directory);
            // UseShellExecute hands the folder path to the shell, which opens it in the default
            // file browser.
            Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogException("diagnostics.open_failed", ex);
        }
    }

    private static void RotateIfNeeded(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length <= MaxLogBytes)
            {
                return;
            }

            // Overwrite replaces any earlier .1 file, and the next append starts a new client.log.
            File.Move(path, path + ".1", overwrite: true);
        }
        catch
        {
            // 无法轮转就继续使用当前文件，不能中断诊断记录本身。
        }
    }

    private static string Sanitize(string value)
    {
        var safe = value.Replace('\r', ' ').Replace('\n', ' ');
        // For example, "token: Bearer abc" becomes "token=[REDACTED_SECRET]".
        safe = SecretPattern.Replace(safe, "${1}=[REDACTED_SECRET]");
        safe = QuerySecretPattern.Replace(safe, "${1}[REDACTED_SECRET]");
        // Truncation runs after redaction, so a secret cut at the 800-character limit is not left
        // half visible.
        return safe.Length <= 800 ? safe : safe[..800];
    }
}
