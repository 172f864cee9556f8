// Stand-in for the wallpaper service's state: registered devices and their tokens, one lasting
// promotion ticket per device, the referrals recorded for each ticket's owner, answers kept by
// idempotency key, and the red packets of the one active campaign. All in memory, under one lock.
using System.Security.Cryptography;
using Wallpaper.Shared;

internal sealed class Device(string deviceId)
{
    public string DeviceId { get; } = deviceId;
    public string Token { get; set; } = string.Empty;
    public string? Ticket { get; set; }
    public HashSet<string> ReferredDevices { get; } = [];
    public bool BaseClaimed { get; set; }
    public int ReferralsClaimed { get; set; }
}

internal sealed class WallpaperService(Guid campaignId, string campaignName)
{
    private readonly object _sync = new();
    private readonly Dictionary<string, Device> _devices = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Device> _ticketOwners = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ActivationResponse> _answers = new(StringComparer.Ordinal);

    /// <summary>Every registration gives the device a new token; the old one stops working.</summary>
    public ActivationResponse Register(string deviceId, string deviceName)
    {
        lock (_sync)
        {
            if (!_devices.TryGetValue(deviceId, out var device))
            {
                device = _devices[deviceId] = new Device(deviceId);
            }

            device.Token = RandomText(32);
            return new ActivationResponse(device.Token, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>The device whose token is the bearer token and whose id is X-Device-Id, else null.</summary>
    public Device? Authenticate(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        var deviceId = request.Headers["X-Device-Id"].ToString();
        lock (_sync)
        {
            return authorization.StartsWith("Bearer ", StringComparison.Ordinal)
                && _devices.TryGetValue(deviceId, out var device)
                && CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(device.Token),
                    System.Text.Encoding.UTF8.GetBytes(authorization["Bearer ".Length..]))
                ? device
                : null;
        }
    }

    public string TicketFor(Device device)
    {
        lock (_sync)
        {
            if (device.Ticket is null)
            {
                device.Ticket = RandomText(36);
                _ticketOwners[device.Ticket] = device;
            }

            return device.Ticket;
        }
    }

    /// <summary>
    /// Records the referral for the ticket's owner; null when the ticket was never issued. A repeated
    /// idempotency key gets its first answer again.
    /// </summary>
    public ActivationResponse? ActivateByInvite(Device device, InviteActivationRequest request)
    {
        lock (_sync)
        {
            var key = request.IdempotencyKey is null ? null : device.DeviceId + "|" + request.IdempotencyKey;
            if (key is not null && _answers.TryGetValue(key, out var earlier))
            {
                return earlier;
            }

            if (!_ticketOwners.TryGetValue(request.HandoffTicket, out var owner))
            {
                return null;
            }

            owner.ReferredDevices.Add(device.DeviceId);
            var answer = new ActivationResponse(device.Token, DateTimeOffset.UtcNow);
            if (key is not null)
            {
                _answers[key] = answer;
            }

            return answer;
        }
    }

    public ClientRewardStatusResponse RewardStatus(Device device)
    {
        lock (_sync)
        {
            return new ClientRewardStatusResponse(
                campaignId,
                campaignName,
                !device.BaseClaimed,
                device.ReferredDevices.Count - device.ReferralsClaimed,
                (device.BaseClaimed ? 1 : 0) + device.ReferralsClaimed);
        }
    }

    /// <summary>Claims one red packet of the source; the refusal text when nothing of it can be claimed.</summary>
    public string? Claim(Device device, ClientRewardClaimRequest request)
    {
        lock (_sync)
        {
            if (request.CampaignId != campaignId)
            {
                return "活动不存在或已结束。";
            }

            switch (request.Source)
            {
                case "base" when !device.BaseClaimed:
                    device.BaseClaimed = true;
                    return null;
                case "base":
                    return "基础红包已领取。";
                case "referral" when device.ReferralsClaimed < device.ReferredDevices.Count:
                    device.ReferralsClaimed++;
                    return null;
                case "referral":
                    return "没有可领取的邀请红包。";
                default:
                    return "不支持的红包类型。";
            }
        }
    }

    /// <summary>Random URL-safe text from the given number of random bytes.</summary>
    private static string RandomText(int byteCount) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(byteCount)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
