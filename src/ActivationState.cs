/*
 * Holds the server address, device identity, token and activation time that CredentialStore
 * serializes to JSON.
 */
namespace Wallpaper.Client;

public sealed class ActivationState
{
    public required string ServerBaseUrl { get; set; }
    public required string DeviceId { get; set; }
    public required string DeviceName { get; set; }
    public required string Token { get; set; }
    public DateTimeOffset ActivatedAtUtc { get; set; }
}
