/*
 * Client entry point. It parses the switches and applies an optional data-directory override. It
 * then either runs a one-shot console mode (self-test, URL-scheme registration or removal, invite
 * activation) and exits, or starts the tray application. One-shot modes print key=value lines to
 * standard output and errors to standard error; the exit code is 2 for bad arguments and 1 for a
 * failed operation. GUI mode may first wait for another process, then takes a single-instance
 * guard before the WinForms message loop runs.
 */
namespace Wallpaper.Client;

using System.Diagnostics;
using Wallpaper.Shared;

internal static class Program
{
    /// <summary>
    /// WinForms needs the UI thread to be a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // On failure, including --help, optionError holds the text to print; the fallback message
        // covers a null error.
        if (!LaunchOptions.TryParse(args, out var options, out var optionError))
        {
            Console.Error.WriteLine("错误：" + (optionError ?? "启动参数无效。"));
            Environment.ExitCode = 2;
            return;
        }

        // The override is applied before any mode dispatch, so every later step runs with it
        // already in place.
        if (options.AppDataRoot is not null)
        {
            try
            {
                ClientPaths.ConfigureAppDataRoot(options.AppDataRoot);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("错误：客户端数据目录无效：" + ex.Message);
                Environment.ExitCode = 2;
                return;
            }
        }

        // This and the other one-shot branches return without taking the single-instance guard or
        // creating any window.
        if (options.Mode == LaunchMode.SelfTest)
        {
            try
            {
                RunSelfTest();
                Console.WriteLine("self-test=ok");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("错误：" + ex.Message);
                Environment.ExitCode = 1;
            }

            return;
        }

        if (options.Mode is LaunchMode.RegisterProtocol or LaunchMode.UnregisterProtocol)
        {
            try
            {
                if (options.Mode == LaunchMode.RegisterProtocol)
                {
                    ProtocolRegistration.Register();
                    Console.WriteLine("protocol=registered");
                }
                else
                {
                    ProtocolRegistration.Unregister();
                    Console.WriteLine("protocol=unregistered");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("错误：" + ex.Message);
                Environment.ExitCode = 1;
            }

            return;
        }

        if (options.Mode == LaunchMode.ActivateInvite)
        {
            try
            {
                // GetAwaiter().GetResult() blocks until activation finishes. It rethrows the
                // original exception rather than an AggregateException, so its message is printed
                // directly.
                RunInviteActivationAsync(options).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("错误：" + ex.Message);
                Environment.ExitCode = 1;
            }

            return;
        }

        // This wait happens before the guard is requested, so the other process has had up to 20
        // seconds to exit first.
        if (options.WaitForPid is { } waitPid)
        {
            WaitForProcessExit(waitPid);
        }

        // A null guard ends the process quietly with exit code 0. The guard also receives the
        // ticket, and false for "show UI" when --background was given.
        using var singleInstance = SingleInstanceGuard.TryAcquire(options.HandoffTicket, !options.StartInTray);
        if (singleInstance is null)
        {
            return;
        }

        // This must run before ApplicationConfiguration.Initialize and before any window exists,
        // because the DPI mode cannot change once UI has been created.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        ApplicationConfiguration.Initialize();
        // Application.Run returns when the context ends the message loop. The using declarations
        // then dispose the context first and the guard second.
        using var context = new TrayApplicationContext(options.HandoffTicket, options.ServerBaseUrl, options.StartInTray);
        Application.Run(context);
    }

    private static void WaitForProcessExit(int processId)
    {
        // Waiting on this process's own id would stall for the whole timeout, so the wait is
        // skipped.
        if (processId == Environment.ProcessId)
        {
            return;
        }

        // Both cases count as nothing to wait for: an id with no running process
        // (ArgumentException) and a process that cannot be waited on (InvalidOperationException).
        try
        {
            using var process = Process.GetProcessById(processId);
            // The wait lasts at most 20000 ms, and startup continues whether or not the process
            // has exited.
            process.WaitForExit((int)TimeSpan.FromSeconds(20).TotalMilliseconds);
        }
        catch (ArgumentException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    private static async Task RunInviteActivationAsync(LaunchOptions options)
    {
        if (options.HandoffTicket is null)
        {
            throw new InvalidOperationException("缺少有效的一次性邀请票据。");
        }

        // The raw --server value, which may be null, is normalized before any request is made.
        var serverBaseUrl = ClientOptions.NormalizeServerBaseUrl(options.ServerBaseUrl);
        using var api = new WallpaperApiClient(serverBaseUrl);
        // Each attempt sends a fresh GUID in 32-digit "N" form (no hyphens) alongside the ticket.
        // CancellationToken.None means the call cannot be cancelled from here.
        var state = await api.ActivateByInviteAsync(options.HandoffTicket, Guid.NewGuid().ToString("N"), CancellationToken.None);
        // Credentials are saved only after the server call succeeds; an exception skips both the
        // save and the output lines.
        new CredentialStore().Save(state);
        Console.WriteLine("activated=yes");
        Console.WriteLine("server=" + state.ServerBaseUrl);
        Console.WriteLine("device=" + state.DeviceName);
        // Prints at most the first 12 characters plus an ellipsis. Math.Min keeps a shorter id,
        // such as 8 characters, from throwing on the range.
        Console.WriteLine("deviceId=" + state.DeviceId[..Math.Min(12, state.DeviceId.Length)] + "…");
    }

    /// <summary>
    /// Checks the argument parser and the invite-link parser without network or registry access.
    /// The first failed check throws, and Main reports that with exit code 1.
    /// </summary>
    private static void RunSelfTest()
    {
        // --wait-for-pid must accept 123 and reject 0, which matches the positive-id rule in
        // TryParse.
        if (!LaunchOptions.TryParse(["--wait-for-pid", "123"], out var waitOptions, out _)
            || waitOptions.WaitForPid != 123
            || LaunchOptions.TryParse(["--wait-for-pid", "0"], out _, out _))
        {
            throw new InvalidOperationException("自动更新等待参数校验失败。");
        }

        // --background must set StartInTray, and an empty argument list must leave it false.
        if (!LaunchOptions.TryParse(["--background"], out var trayOptions, out _)
            || !trayOptions.StartInTray
            || !LaunchOptions.TryParse([], out var pickerOptions, out _)
            || pickerOptions.StartInTray)
        {
            throw new InvalidOperationException("后台启动参数校验失败。");
        }

        const string opaqueTicket = "AbcdefghijklmnoP-0123456789_abcdefghijkl";
        // A ticket built into a link must parse back to the identical string.
        var inviteUri = PromotionHandoffParser.BuildUri(opaqueTicket);
        if (!PromotionHandoffParser.TryParseUri(inviteUri, out var parsedTicket) || parsedTicket != opaqueTicket)
        {
            throw new InvalidOperationException("邀请链接往返解析失败。");
        }

        // Each candidate must be rejected: wrong scheme, wrong host, an extra query parameter, and
        // a wrong parameter name. If any one is accepted, the test fails.
        if (new[]
        {
            "https://torbetec.example/activate?ticket=" + opaqueTicket,
            "torbetec://evil?ticket=" + opaqueTicket,
            inviteUri + "&utm_source=test",
            "torbetec://activate?token=" + opaqueTicket,
        }.Any(value => PromotionHandoffParser.TryParseUri(value, out _)))
        {
            throw new InvalidOperationException("邀请链接安全校验未拒绝异常参数。");
        }
    }

    /// <summary>
    /// Mode selects the branch taken in Main. HandoffTicket holds at most one normalized ticket,
    /// from whichever accepted source supplied it.
    /// </summary>
    private sealed record LaunchOptions(
        LaunchMode Mode,
        string? HandoffTicket,
        string? ServerBaseUrl,
        string? AppDataRoot,
        int? WaitForPid,
        bool StartInTray)
    {
        public static bool TryParse(string[] args, out LaunchOptions options, out string? error)
        {
            // Defaults are assigned up front so the out parameter is set on every failure return.
            options = new LaunchOptions(LaunchMode.App, null, null, null, null, false);
            error = null;
            var mode = LaunchMode.App;
            string? ticket = null;
            string? server = null;
            string? appData = null;
            int? waitForPid = null;
            var startInTray = false;

            for (var index = 0; index < args.Length; index++)
            {
                // Switches are trimmed and blank entries skipped; values read through TryReadValue
                // are not trimmed.
                var arg = args[index].Trim();
                if (arg.Length == 0)
                {
                    continue;
                }

                // A bare link, as the registered "%1" command passes it, is recognized by its
                // scheme prefix regardless of case. The switches below match exactly and
                // case-sensitively.
                if (arg.StartsWith("torbetec://", StringComparison.OrdinalIgnoreCase))
                {
                    if (!TrySetUriTicket(arg, ref ticket, out error))
                    {
                        return false;
                    }

                    continue;
                }

                switch (arg)
                {
                    case "--invite-uri":
                        if (!TryReadValue(args, ref index, out var uri, out error) || !TrySetUriTicket(uri, ref ticket, out error))
                        {
                            return false;
                        }

                        // Mode switches are last-one-wins, so this resets any earlier mode. For
                        // example, "--self-test --register-protocol" ends as RegisterProtocol.
                        mode = LaunchMode.App;
                        break;
                    case "--handoff-ticket":
                    case "--invite":
                        if (!TryReadValue(args, ref index, out var rawTicket, out error) || !PromotionHandoffParser.TryNormalizeTicket(rawTicket, out var normalized))
                        {
                            // ??= keeps TryReadValue's "needs a value" message when the value was
                            // missing. It substitutes this message only when normalization failed.
                            error ??= "--handoff-ticket 需要有效的一次性邀请票据。";
                            return false;
                        }

                        // A second ticket from any source is an error rather than an override.
                        // Sources are a bare link, --invite-uri, --handoff-ticket, --invite and
                        // --activate-invite.
                        if (ticket is not null)
                        {
                            error = "只能指定一个邀请票据。";
                            return false;
                        }

                        ticket = normalized;
                        break;
                    case "--activate-invite":
                        if (!TryReadValue(args, ref index, out var inviteValue, out error))
                        {
                            return false;
                        }

                        // Text that parses as an invite link yields its embedded ticket; anything
                        // else is tried directly as a raw ticket.
                        var ticketText = PromotionHandoffParser.TryParseUri(inviteValue, out var parsedUri)
                            ? parsedUri!
                            : inviteValue;
                        if (!PromotionHandoffParser.TryNormalizeTicket(ticketText, out var activationTicket))
                        {
                            error = "--activate-invite 需要有效的邀请链接或一次性票据。";
                            return false;
                        }

                        if (ticket is not null)
                        {
                            error = "只能指定一个邀请票据。";
                            return false;
                        }

                        ticket = activationTicket;
                        mode = LaunchMode.ActivateInvite;
                        break;
                    case "--self-test":
                        mode = LaunchMode.SelfTest;
                        break;
                    case "--register-protocol":
                        mode = LaunchMode.RegisterProtocol;
                        break;
                    case "--unregister-protocol":
                        mode = LaunchMode.UnregisterProtocol;
                        break;
                    case "--server":
                        if (!TryReadValue(args, ref index, out var rawServer, out error))
                        {
                            return false;
                        }

                        // --server and --app-data are stored as given; no URL or path check
                        // happens during parsing.
                        server = rawServer;
                        break;
                    case "--app-data":
                        if (!TryReadValue(args, ref index, out var rawAppData, out error))
                        {
                            return false;
                        }

                        appData = rawAppData;
                        break;
                    case "--wait-for-pid":
                        // A missing value, non-numeric text and any id of 0 or below (for example
                        // "abc" or "-5") all give the same message.
                        if (!TryReadValue(args, ref index, out var rawPid, out error) || !int.TryParse(rawPid, out var parsedPid) || parsedPid <= 0)
                        {
                            error = "--wait-for-pid 需要有效的进程编号。";
                            return false;
                        }

                        waitForPid = parsedPid;
                        break;
                    case "--background":
                        startInTray = true;
                        break;
                    case "--help":
                        // Help goes through the failure path, so Main prints the usage text to
                        // standard error and exits with code 2.
                        error = "用法：CyvoFen.exe [torbetec://activate?ticket=… | --invite-uri <URI> | --handoff-ticket <票据> | --activate-invite <URI|票据>] [--server <origin>] [--app-data <目录>] [--wait-for-pid <进程编号>] [--background]";
                        return false;
                    default:
                        error = "未知启动参数：" + arg;
                        return false;
                }
            }

            // A ticket is allowed only with the GUI or activation mode. For example, a link
            // combined with --self-test fails here after the loop.
            if (ticket is not null && mode is not LaunchMode.App and not LaunchMode.ActivateInvite)
            {
                error = "邀请票据只能与图形启动或 --activate-invite 一起使用。";
                return false;
            }

            options = new LaunchOptions(mode, ticket, server, appData, waitForPid, startInTray);
            return true;
        }

        /// <summary>
        /// The link is parsed before the duplicate check, so a malformed link reports the format
        /// error even when a ticket is already set.
        /// </summary>
        private static bool TrySetUriTicket(string uriText, ref string? ticket, out string? error)
        {
            error = null;
            if (!PromotionHandoffParser.TryParseUri(uriText, out var parsedTicket))
            {
                error = "邀请链接格式无效或已损坏。";
                return false;
            }

            if (ticket is not null)
            {
                error = "只能指定一个邀请票据。";
                return false;
            }

            ticket = parsedTicket;
            return true;
        }

        /// <summary>
        /// The next argument becomes the value even if it starts with "--", so "--server
        /// --background" stores "--background" as the server. Advancing index makes the loop skip
        /// the value; a missing or whitespace-only value fails.
        /// </summary>
        private static bool TryReadValue(string[] args, ref int index, out string value, out string? error)
        {
            if (index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]))
            {
                value = string.Empty;
                error = args[index] + " 需要一个值。";
                return false;
            }

            index++;
            value = args[index];
            error = null;
            return true;
        }
    }

    /// <summary>
    /// App is the default and the only mode that reaches the tray UI; every other mode runs once
    /// and returns.
    /// </summary>
    private enum LaunchMode
    {
        App,
        ActivateInvite,
        SelfTest,
        RegisterProtocol,
        UnregisterProtocol,
    }
}
