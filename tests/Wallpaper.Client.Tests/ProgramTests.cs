/*
 * Tests that run the built program as a separate process and check its exit code and console text.
 * They cover the self test, usage errors that exit with 2, the rules for invite tickets given on
 * the command line, registering the URL scheme under the current user's classes, and the
 * single-instance guard. In the guard test, a second start hands its ticket to the first instance.
 */
using Microsoft.Win32;
using Wallpaper.Client;

namespace Wallpaper.Client.Tests;

public sealed class ProgramTests : ClientTestBase
{
    /// <summary>
    /// The ticket is forty URL-safe characters, which is the shortest length that the ticket rules
    /// in RulesTests accept.
    /// </summary>
    private const string Ticket = "AbcdefghijklmnoP-0123456789_abcdefghijkl";

    [Fact]
    public void SelfTestPrintsOk()
    {
        var (exitCode, output, _) = RunProgram("--app-data", AppData, "--self-test");

        Assert.Equal(0, exitCode);
        Assert.Equal("self-test=ok", output.Trim());
    }

    [Fact]
    public void HelpAndBadArgumentsExitWithTwo()
    {
        var help = RunProgram("--help");
        var badPid = RunProgram("--wait-for-pid", "0");
        var unknown = RunProgram("--bogus");

        Assert.Equal(2, help.ExitCode);
        Assert.Contains("用法：CyvoFen.exe", help.Error);
        Assert.Equal(2, badPid.ExitCode);
        Assert.Contains("--wait-for-pid", badPid.Error);
        Assert.Equal(2, unknown.ExitCode);
        Assert.Contains("未知启动参数：--bogus", unknown.Error);
    }

    [Fact]
    public void TicketsAreRefusedTwiceOrBesideAConsoleMode()
    {
        // The ticket is given once as an option and once as a link. This counts as two tickets
        // even though both are the same one.
        var twoTickets = RunProgram("--handoff-ticket", Ticket, PromotionHandoffUri());
        var withSelfTest = RunProgram("--self-test", "--handoff-ticket", Ticket);
        // The ticket in this link is shorter than forty characters, so the whole link is refused.
        var brokenLink = RunProgram("torbetec://activate?ticket=short");

        Assert.Equal(2, twoTickets.ExitCode);
        Assert.Contains("只能指定一个邀请票据", twoTickets.Error);
        Assert.Equal(2, withSelfTest.ExitCode);
        Assert.Contains("邀请票据只能与图形启动", withSelfTest.Error);
        Assert.Equal(2, brokenLink.ExitCode);
        Assert.Contains("邀请链接格式无效", brokenLink.Error);
    }

    [Fact]
    public void RegisterAndUnregisterProtocolWriteAndRemoveTheSchemeKey()
    {
        var registered = RunProgram("--register-protocol");
        string? command;
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\torbetec\shell\open\command"))
        {
            command = key?.GetValue(string.Empty) as string;
        }

        var unregistered = RunProgram("--unregister-protocol");

        Assert.Equal("protocol=registered", registered.Output.Trim());
        // The open command passes the activated link to the program as one quoted argument, %1.
        Assert.Matches("^\".+\" \"%1\"$", command);
        Assert.Equal("protocol=unregistered", unregistered.Output.Trim());
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\torbetec"));
    }

    [Fact]
    public async Task SecondStartHandsItsTicketToTheFirst()
    {
        var handedOver = new TaskCompletionSource<(string? Ticket, bool Show)>();
        void OnHandedOver(string? ticket, bool show) => handedOver.TrySetResult((ticket, show));
        SingleInstanceGuard.HandedOver += OnHandedOver;
        try
        {
            // The test holds the guard itself, so the spawned program is a second start. It must
            // hand over its ticket and still exit with 0.
            using var first = SingleInstanceGuard.TryAcquire(null, showWindow: true);
            Assert.NotNull(first);

            var second = RunProgram("--app-data", AppData, "--background", PromotionHandoffUri());

            Assert.Equal(0, second.ExitCode);
            // The wait is bounded at ten seconds. If WhenAny returns the delay task, no handover
            // arrived.
            Assert.Same(handedOver.Task, await Task.WhenAny(handedOver.Task, Task.Delay(10000)));
            // Because the second start used --background, the handover arrives with show set to
            // false.
            Assert.Equal((Ticket, false), await handedOver.Task);
        }
        finally
        {
            SingleInstanceGuard.HandedOver -= OnHandedOver;
        }
    }

    [Fact]
    public void StaleInstancePortDoesNotStopAStart()
    {
        // The port file names an instance that is not running, and acquiring the guard must still
        // succeed.
        File.WriteAllText(Path.Combine(AppData, "instance.port"), "1");

        using var guard = SingleInstanceGuard.TryAcquire(null, showWindow: true);

        Assert.NotNull(guard);
    }

    private static string PromotionHandoffUri() => Wallpaper.Shared.PromotionHandoffParser.BuildUri(Ticket);
}
