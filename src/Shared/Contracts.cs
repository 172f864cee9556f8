namespace Wallpaper.Shared;

// The records exchanged between the client and the service, serialized as JSON in web casing.

public sealed record ClientRegistrationRequest(string DeviceId, string DeviceName);

public sealed record ActivationRequest(string LicenseCode, string DeviceId, string DeviceName);

public sealed record InviteActivationRequest(string HandoffTicket, string DeviceId, string DeviceName, string? IdempotencyKey);

public sealed record ActivationResponse(string Token, DateTimeOffset ActivatedAtUtc);

public sealed record ClientRewardClaimRequest(Guid CampaignId, string Source);

/// <summary>
/// The active campaign, whether its base red packet can still be claimed, how many referral red
/// packets can be, and how many the device has claimed so far.
/// </summary>
public sealed record ClientRewardStatusResponse(
    Guid CampaignId,
    string CampaignName,
    bool CanClaimBase,
    int ClaimableReferralCount,
    int ClaimedCount);

public sealed record ClientPromotionLinkResponse(string Link);

/// <summary>
/// EffectiveDate travels as a DateTime, which both runtimes serialize alike; the client keeps its
/// date part.
/// </summary>
public sealed record WallpaperMetadataResponse(
    Guid Id,
    string Title,
    string Artist,
    DateTime EffectiveDate,
    string FileName,
    string ContentType,
    long Length,
    string Sha256,
    string DownloadUrl);

public sealed record SoftwareUpdateResponse(
    bool IsUpdateAvailable,
    string? Version,
    string? FileName,
    string? ContentType,
    string? Sha256,
    string? DownloadUrl);

public sealed record ApiErrorResponse(string Error);
