/*
 * Tests of the promotion link and red packets against the running service. The constructor writes
 * a new machine GUID, from which the device id is drawn, so the service sees an unknown device.
 * Dispose puts back the old value, or deletes it if there was none. One test copies a link,
 * activates its ticket through a separate API client, and claims twice; the other checks refusals.
 */
using Microsoft.Win32;
using Wallpaper.Client;

namespace Wallpaper.Client.Tests;

/// <summary>The promotion link and red packets through the service stand-in, each test as a new device.</summary>
public sealed class RewardsTests : ClientTestBase
{
    /// <summary>
    /// The key stays open for the life of the test so that Dispose can restore the value through
    /// it.
    /// </summary>
    private readonly RegistryKey _cryptography = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography");
    private readonly object? _machineGuid;

    public RewardsTests()
    {
        ClientPreferences.MarkStartupPromptShown();
        ClientPreferences.SetAutoUpdateEnabled(false);
        // The device id comes from the machine GUID, so a new GUID makes a device the service has not seen.
        _machineGuid = _cryptography.GetValue("MachineGuid");
        _cryptography.SetValue("MachineGuid", Guid.NewGuid().ToString());
    }

    public override void Dispose()
    {
        // A null value means the machine had no MachineGuid before the test, so the value is
        // removed instead of set back.
        if (_machineGuid is null)
        {
            _cryptography.DeleteValue("MachineGuid");
        }
        else
        {
            _cryptography.SetValue("MachineGuid", _machineGuid);
        }

        _cryptography.Dispose();
        base.Dispose();
    }

    [Fact]
    public void CopiedLinkIsOnTheClipboardAndAReferralFromItIsClaimedOnce()
    {
        string? clipboard = null;
        var statuses = new List<string>();
        RunOnUiThread(async () =>
        {
            using var context = new TrayApplicationContext(null, null, startInTray: true);
            await context.Started;
            await context.ConnectAsync();
            await context.CopyPromotionLinkAsync();
            clipboard = Clipboard.GetText();
            // The ticket is the text after the last slash of the copied link.
            var ticket = clipboard[(clipboard.LastIndexOf('/') + 1)..];
            using (var api = new WallpaperApiClient(null!))
            {
                await api.ActivateByInviteAsync(ticket, CancellationToken.None);
            }

            // The first claim takes the base packet and the one recorded referral, two in all. The
            // second claim finds nothing left, and the total stays at two.
            await context.ClaimRewardsAsync();
            statuses.Add(context.View.Status);
            await context.ClaimRewardsAsync();
            statuses.Add(context.View.Status);
            // Once both claims have finished, neither busy flag may still be set.
            Assert.False(context.View.RewardBusy || context.View.IsSharing);
        });

        // The link must end in a ticket of 40 to 256 URL-safe characters.
        Assert.Matches("^https://torbetec.example/r/[A-Za-z0-9_-]{40,256}$", clipboard);
        Assert.Equal("每日壁纸红包：已领取基础红包 1 个、邀请红包 1 个，累计 2 个。", statuses[0]);
        Assert.Equal("每日壁纸红包：暂无可领取的红包，累计已领取 2 个。", statuses[1]);
    }

    [Fact]
    public async Task ClaimsAreCheckedBeforeSendingAndASecondBaseClaimIsRefused()
    {
        using var api = new WallpaperApiClient(null!);
        // An empty campaign id and an unknown source are both refused in the client, before any
        // request is sent.
        await Assert.ThrowsAsync<ArgumentException>(() => api.ClaimRewardAsync(Guid.Empty, "base"));
        await Assert.ThrowsAsync<ArgumentException>(() => api.ClaimRewardAsync(Guid.NewGuid(), "bonus"));

        api.UseActivation(await api.RegisterAsync(CancellationToken.None));
        var status = await api.GetRewardStatusAsync();
        await api.ClaimRewardAsync(status.CampaignId, "base");
        // The service's refusal text comes back unchanged as the exception message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => api.ClaimRewardAsync(status.CampaignId, "base"));

        Assert.Equal("基础红包已领取。", refused.Message);
    }
}
