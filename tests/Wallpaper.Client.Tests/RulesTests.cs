/*
 * Unit tests of client rules that need no service. They cover ticket normalization and invite link
 * parsing, server addresses that collapse to one official origin, and redaction of secrets in the
 * log. They also cover the stored credential file, whose token must not appear as readable text,
 * and the SHA-256 hex helpers.
 */
using Wallpaper.Client;
using Wallpaper.Shared;

namespace Wallpaper.Client.Tests;

public sealed class RulesTests : ClientTestBase
{
    private static readonly string Ticket = new('T', 40);

    [Fact]
    public void TicketsAreTrimmedAndBoundedToUrlSafeCharacters()
    {
        // Spaces and the trailing newline are trimmed before the ticket is checked.
        Assert.True(PromotionHandoffParser.TryNormalizeTicket("  " + Ticket + "\n", out var trimmed));
        Assert.Equal(Ticket, trimmed);
        // The bounds are inclusive, 40 to 256 characters, so 39 and 257 both fail.
        Assert.True(PromotionHandoffParser.TryNormalizeTicket(new string('a', 256), out _));
        Assert.False(PromotionHandoffParser.TryNormalizeTicket(new string('a', 39), out _));
        Assert.False(PromotionHandoffParser.TryNormalizeTicket(new string('a', 257), out _));
        // A plus sign is not URL-safe, so the ticket is refused.
        Assert.False(PromotionHandoffParser.TryNormalizeTicket(Ticket + "+", out var refused));
        // A refused ticket comes out as an empty string.
        Assert.Equal(string.Empty, refused);
    }

    [Fact]
    public void InviteLinksAcceptOnlyTheActivateHostWithOneTicket()
    {
        // The scheme and host match regardless of case, and one trailing slash after the host is
        // allowed.
        Assert.True(PromotionHandoffParser.TryParseUri("TORBETEC://Activate/?ticket=" + Ticket, out var parsed));
        Assert.Equal(Ticket, parsed);
        // Each link breaks one rule: a repeated ticket parameter, an extra path, user info, a
        // port, a fragment, a 39-character ticket, or no query at all.
        Assert.All(
            new[]
            {
                "torbetec://activate?ticket=" + Ticket + "&ticket=" + Ticket,
                "torbetec://activate/path?ticket=" + Ticket,
                "torbetec://user@activate?ticket=" + Ticket,
                "torbetec://activate:8080?ticket=" + Ticket,
                "torbetec://activate?ticket=" + Ticket + "#x",
                "torbetec://activate?ticket=" + Ticket[..39],
                "torbetec://activate",
            },
            value => Assert.False(PromotionHandoffParser.TryParseUri(value, out _), value));
    }

    [Fact]
    public void ServerAddressesCollapseToTheOfficialOrigin()
    {
        // Each of these inputs gives the same origin, including another host, plain http, an IP
        // literal and text that is not a URL.
        Assert.Equal("https://torbetec.example", ClientOptions.NormalizeServerBaseUrl(" https://TORBETEC.example/api/ "));
        Assert.Equal("https://torbetec.example", ClientOptions.NormalizeServerBaseUrl("http://203.0.113.77/"));
        Assert.Equal("https://torbetec.example", ClientOptions.NormalizeServerBaseUrl("https://elsewhere.example"));
        Assert.Equal("https://torbetec.example", ClientOptions.NormalizeServerBaseUrl("not a url"));

        var retired = new ActivationState { ServerBaseUrl = "http://203.0.113.14", DeviceId = "d", DeviceName = "n", Token = "t" };
        // The call returns true only when it changed the address, so a second call on the updated
        // state returns false.
        Assert.True(ClientOptions.UpdateRetiredServerBaseUrl(retired));
        Assert.Equal("https://torbetec.example", retired.ServerBaseUrl);
        Assert.False(ClientOptions.UpdateRetiredServerBaseUrl(retired));
    }

    [Fact]
    public void LogRedactsSecretsAndKeepsOneLinePerEntry()
    {
        // The message carries a line break, to check that it cannot split into a forged second
        // entry. It also carries secrets in key=value, bearer header and query forms.
        ClientDiagnostics.Log("event", "token=abc123 Authorization: Bearer xyz\nforged https://x/?ticket=secretvalue&size=1");

        var lines = File.ReadAllLines(ClientDiagnostics.LogFilePath);
        var line = Assert.Single(lines);
        Assert.DoesNotContain("abc123", line);
        Assert.DoesNotContain("xyz", line);
        Assert.DoesNotContain("secretvalue", line);
        Assert.Contains("token=[REDACTED_SECRET]", line);
        // Only the secret value is replaced, while the parameter name and the following parameter
        // stay.
        Assert.Contains("?ticket=[REDACTED_SECRET]&size=1", line);
    }

    [Fact]
    public void StoredCredentialsRoundTripAndUnreadableOnesCountAsNone()
    {
        var store = new CredentialStore();
        store.Save(new ActivationState { ServerBaseUrl = ClientOptions.OfficialServerBaseUrl, DeviceId = "device", DeviceName = "pc", Token = "secret" });

        Assert.Equal("secret", store.Load()!.Token);
        // The token must not appear as plain text in the saved file.
        Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(AppData, "activation.bin")));

        // Three bytes cannot be read as a saved state, so Load returns null instead of throwing.
        File.WriteAllBytes(Path.Combine(AppData, "activation.bin"), [1, 2, 3]);
        Assert.Null(store.Load());
    }

    [Fact]
    public void ContentHashesAreLowercaseHexOfUtf8()
    {
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("壁纸"));

        // Hashing a string and hashing a stream of its UTF-8 bytes must give the same result, here
        // for non-ASCII text.
        Assert.Equal(CryptoText.Sha256Hex("壁纸"), CryptoText.Sha256Hex(stream));
        // The fixed digest of "abc" pins the output as lowercase hex.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", CryptoText.Sha256Hex("abc"));
    }
}
