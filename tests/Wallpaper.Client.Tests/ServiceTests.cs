/*
 * Tests that need the running service. Each one registers a device or starts the built program
 * against the service, then checks what reaches the credential store in the per-test data
 * directory. IssuedTicketAsync gets a ticket the service knows by registering a device and cutting
 * the ticket off the end of its promotion link. The tests cover the --activate-invite console
 * mode, connecting from the tray context, a background start with an invite link, refusal before
 * any request, replacement of another device's stored credentials, and the messages for an unknown
 * token and a bad licence code.
 */
using Wallpaper.Client;
using Wallpaper.Shared;

namespace Wallpaper.Client.Tests;

/// <summary>Jobs through the wallpaper service stand-in that stubs/setup.sh starts.</summary>
public sealed class ServiceTests : ClientTestBase
{
    public ServiceTests()
    {
        ClientPreferences.MarkStartupPromptShown();
        ClientPreferences.SetAutoUpdateEnabled(false);
    }

    /// <summary>A ticket that the service issued to a device registered just for it.</summary>
    internal static async Task<string> IssuedTicketAsync()
    {
        using var api = new WallpaperApiClient(null!);
        // The credentials returned by registration are applied before the promotion link is
        // requested.
        api.UseActivation(await api.RegisterAsync(CancellationToken.None));
        var link = (await api.GetPromotionLinkAsync()).Link;
        // The ticket is the text after the last slash of the link.
        return link[(link.LastIndexOf('/') + 1)..];
    }

    [Fact]
    public async Task ActivateInviteModeSavesCredentialsAndRefusesUnknownTickets()
    {
        var ticket = await IssuedTicketAsync();

        var activated = RunProgram("--app-data", AppData, "--activate-invite", PromotionHandoffParser.BuildUri(ticket));
        // This ticket passes the length and character rules, but the service never issued it. The
        // program therefore exits with 1, not the usage code 2.
        var refused = RunProgram("--app-data", AppData, "--activate-invite", new string('x', 48));

        // The program's error text is the assertion message, so a failure shows why.
        Assert.True(activated.ExitCode == 0, activated.Error);
        Assert.Contains("activated=yes", activated.Output);
        Assert.Contains("server=https://torbetec.example", activated.Output);
        // Only the first twelve characters of the device id are printed.
        Assert.Contains("deviceId=" + DeviceIdentity.DeviceId()[..12], activated.Output);
        Assert.Equal(1, refused.ExitCode);
        Assert.Contains("邀请票据无效或已失效", refused.Error);
        Assert.Equal(DeviceIdentity.DeviceId(), new CredentialStore().Load()!.DeviceId);
    }

    [Fact]
    public void ConnectingRegistersSavesAndUsesTheCredentials()
    {
        DesktopViewState? view = null;
        RunOnUiThread(async () =>
        {
            using var context = new TrayApplicationContext(null, null, startInTray: true);
            await context.Started;
            await context.ConnectAsync();
            // Claiming right after connecting checks that the saved credentials work for a
            // request. The status must then contain no failure text.
            await context.ClaimRewardsAsync();
            view = context.View;
        });

        Assert.True(view!.HasRegistration);
        Assert.DoesNotContain("失败", view.Status);
        Assert.Equal(DeviceIdentity.DeviceId(), new CredentialStore().Load()!.DeviceId);
    }

    [Fact]
    public async Task StartWithAnInviteLinkCompletesTheActivationFormAndSavesIt()
    {
        var ticket = await IssuedTicketAsync();
        var store = new CredentialStore();
        var start = new System.Diagnostics.ProcessStartInfo(
            ProgramPath,
            $"--app-data \"{AppData}\" --background {PromotionHandoffParser.BuildUri(ticket)}")
        {
            UseShellExecute = false,
        };
        using var program = System.Diagnostics.Process.Start(start)!;
        try
        {
            // The loop polls up to 60 times at 500 ms, about thirty seconds, until the background
            // program has saved credentials.
            for (var wait = 0; wait < 60 && store.Load() is null; wait++)
            {
                await Task.Delay(500);
            }
        }
        finally
        {
            // The background program does not exit by itself, so it is killed once the wait ends,
            // whatever the outcome.
            program.Kill();
        }

        Assert.Equal(DeviceIdentity.DeviceId(), store.Load()?.DeviceId);
        // The log lives in the same data directory and must record the start.
        Assert.Contains("app.start", File.ReadAllText(ClientDiagnostics.LogFilePath));
    }

    [Fact]
    public async Task BrokenTicketFailsBeforeAnyRequest()
    {
        using var api = new WallpaperApiClient(null!);

        // The ticket fails the length rule, so nothing is sent and no credentials are saved.
        await Assert.ThrowsAsync<ArgumentException>(() => api.ActivateByInviteAsync("short", CancellationToken.None));
        Assert.Null(new CredentialStore().Load());
    }

    [Fact]
    public async Task StoredCredentialsOfAnotherDeviceAreReplaced()
    {
        var ticket = await IssuedTicketAsync();
        var store = new CredentialStore();
        // The store holds credentials with a different device id before activation.
        store.Save(new ActivationState { ServerBaseUrl = "https://torbetec.example", DeviceId = "another-device", DeviceName = "old", Token = "old-token" });
        using var api = new WallpaperApiClient(null!);

        var state = await api.ActivateByInviteAsync(ticket, CancellationToken.None);

        // Activation gives a new token and overwrites the stored device id with this machine's id.
        Assert.NotEqual("old-token", state.Token);
        Assert.Equal(DeviceIdentity.DeviceId(), store.Load()!.DeviceId);
    }

    [Fact]
    public async Task UnknownTokenGetsTheReconnectMessageAndLicencesAreRefused()
    {
        using var api = new WallpaperApiClient(null!);
        // The service never issued this token, so the authenticated request is turned away.
        api.UseActivation(new ActivationState { ServerBaseUrl = "https://torbetec.example", DeviceId = DeviceIdentity.DeviceId(), DeviceName = "pc", Token = "unknown" });

        var unauthorized = await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetRewardStatusAsync());
        var licence = await Assert.ThrowsAsync<InvalidOperationException>(() => api.ActivateAsync("ANY-LICENCE-CODE", CancellationToken.None));

        Assert.Equal("本机连接已失效，请在托盘菜单中重新连接服务后重试。", unauthorized.Message);
        Assert.Contains("激活码无效", licence.Message);
    }
}
