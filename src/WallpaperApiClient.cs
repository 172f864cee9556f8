/*
 * Wraps one HttpClient bound to the normalized server base URL and calls the client API to
 * register or activate the device, read rewards, promotion links, wallpaper and update info, and
 * download files. Activation methods return an ActivationState, which the caller hands to
 * UseActivation (the invite path does this itself) so later requests carry the bearer token and
 * X-Device-Id headers. Every response passes through EnsureSuccessAsync, which throws
 * InvalidOperationException with the server's error text when it can be read. Downloads go to a
 * .download temp file whose SHA-256 is checked before the target is replaced.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Http;
using System.Text.Json;
using Wallpaper.Shared;

namespace Wallpaper.Client;

public sealed class WallpaperApiClient : IDisposable
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching, shared by every
    /// request and response in this class.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The proxy mode is read from ClientPreferences once, when the handler is built; an existing
    /// instance keeps that handler.
    /// </summary>
    public WallpaperApiClient(string serverBaseUrl)
        : this(serverBaseUrl, ClientPreferences.ProxyMode)
    {
    }

    internal WallpaperApiClient(string serverBaseUrl, ClientProxyMode proxyMode)
    {
        // The trailing '/' matters because relative paths such as api/client/rewards resolve
        // against BaseAddress, and without it the last segment of the base path would be replaced;
        // true hands the handler's disposal to the HttpClient.
        _httpClient = new HttpClient(ClientHttpHandlerFactory.Create(proxyMode), true)
        {
            BaseAddress = new Uri(ClientOptions.NormalizeServerBaseUrl(serverBaseUrl) + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    /// <summary>
    /// Authorization is a single property and is overwritten, but Add on X-Device-Id would append a
    /// second value, so the old one is removed first.
    /// </summary>
    public void UseActivation(ActivationState state)
    {
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", state.Token);
        _httpClient.DefaultRequestHeaders.Remove("X-Device-Id");
        _httpClient.DefaultRequestHeaders.Add("X-Device-Id", state.DeviceId);
    }

    /// <summary>
    /// Registers the device without a license and returns the state for the caller to save; it does
    /// not touch this client's headers.
    /// </summary>
    public async Task<ActivationState> RegisterAsync(CancellationToken cancellationToken)
    {
        // DeviceId() is called once and the same value goes into the returned state, so the stored
        // identity matches what the server saw.
        var request = new ClientRegistrationRequest(DeviceIdentity.DeviceId(), DeviceIdentity.DeviceName);
        using var response = await _httpClient.PostAsJsonAsync("api/client/register", request, JsonOptions, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<ActivationResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("服务器登记响应为空。");
        // An empty or whitespace token throws rather than producing a state that carries no
        // credential.
        if (string.IsNullOrWhiteSpace(result.Token))
        {
            throw new InvalidOperationException("服务器登记响应不完整。");
        }

        // ServerBaseUrl comes from BaseAddress, which holds the '/' added in the constructor, and
        // is passed back through NormalizeServerBaseUrl so it compares with the same normalization
        // EnsureInviteAuthenticationAsync uses.
        return new ActivationState
        {
            ServerBaseUrl = ClientOptions.NormalizeServerBaseUrl(_httpClient.BaseAddress!.ToString()),
            DeviceId = request.DeviceId,
            DeviceName = request.DeviceName,
            Token = result.Token,
            ActivatedAtUtc = result.ActivatedAtUtc,
        };
    }

    /// <summary>
    /// Sends the license code with the device identity and builds the state from the response in
    /// the same shape as RegisterAsync.
    /// </summary>
    public async Task<ActivationState> ActivateAsync(string licenseCode, CancellationToken cancellationToken)
    {
        var request = new ActivationRequest(licenseCode, DeviceIdentity.DeviceId(), DeviceIdentity.DeviceName);
        using var response = await _httpClient.PostAsJsonAsync("api/client/activate", request, JsonOptions, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<ActivationResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("服务器响应为空。");
        return new ActivationState
        {
            ServerBaseUrl = ClientOptions.NormalizeServerBaseUrl(_httpClient.BaseAddress!.ToString()),
            DeviceId = request.DeviceId,
            DeviceName = request.DeviceName,
            Token = result.Token,
            ActivatedAtUtc = result.ActivatedAtUtc,
        };
    }

    /// <summary>
    /// Three steps in order: normalize the ticket, make sure the client is authenticated as the
    /// current device, then post the ticket with an optional idempotency key.
    /// </summary>
    public async Task<ActivationState> ActivateByInviteAsync(
        string handoffTicket,
        string? idempotencyKey,
        CancellationToken cancellationToken)
    {
        // A ticket that fails normalization throws ArgumentException before any network call.
        if (!PromotionHandoffParser.TryNormalizeTicket(handoffTicket, out var normalizedTicket))
        {
            throw new ArgumentException("邀请链接已损坏或无效。", nameof(handoffTicket));
        }

        // Runs before the post so the request carries bearer and device headers; it may register
        // the device and save new credentials as a side effect.
        await EnsureInviteAuthenticationAsync(cancellationToken);
        var request = new InviteActivationRequest(
            normalizedTicket,
            DeviceIdentity.DeviceId(),
            DeviceIdentity.DeviceName,
            NormalizeIdempotencyKey(idempotencyKey));

        using var response = await _httpClient.PostAsJsonAsync(
            "api/client/activate-by-invite",
            request,
            JsonOptions,
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<ActivationResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("服务器响应为空。");
        if (string.IsNullOrWhiteSpace(result.Token))
        {
            throw new InvalidOperationException("服务器激活响应不完整。");
        }

        return new ActivationState
        {
            ServerBaseUrl = ClientOptions.NormalizeServerBaseUrl(_httpClient.BaseAddress!.ToString()),
            DeviceId = request.DeviceId,
            DeviceName = request.DeviceName,
            Token = result.Token,
            ActivatedAtUtc = result.ActivatedAtUtc,
        };
    }

    public Task<ActivationState> ActivateByInviteAsync(string handoffTicket, CancellationToken cancellationToken)
        => ActivateByInviteAsync(handoffTicket, idempotencyKey: null, cancellationToken);

    /// <summary>
    /// Stops early when the headers already hold a token and the current device id. Otherwise it
    /// reuses stored credentials only if they have a token, the same device id (ordinal) and the
    /// same normalized server URL (case-insensitive); if not, it registers afresh and saves the
    /// result before applying it.
    /// </summary>
    private async Task EnsureInviteAuthenticationAsync(CancellationToken cancellationToken)
    {
        var currentDeviceId = DeviceIdentity.DeviceId();
        if (_httpClient.DefaultRequestHeaders.Authorization is not null
            && _httpClient.DefaultRequestHeaders.TryGetValues("X-Device-Id", out var deviceIdHeaders)
            && deviceIdHeaders.Contains(currentDeviceId, StringComparer.Ordinal))
        {
            return;
        }

        var store = new CredentialStore();
        var state = store.Load();
        var currentServerBaseUrl = ClientOptions.NormalizeServerBaseUrl(_httpClient.BaseAddress!.ToString());
        // For example, a saved state for another server, or one carrying a different device id,
        // fails here and leads to a new registration.
        if (state is null
            || string.IsNullOrWhiteSpace(state.Token)
            || !string.Equals(state.DeviceId, currentDeviceId, StringComparison.Ordinal)
            || !string.Equals(ClientOptions.NormalizeServerBaseUrl(state.ServerBaseUrl), currentServerBaseUrl, StringComparison.OrdinalIgnoreCase))
        {
            state = await RegisterAsync(cancellationToken);
            store.Save(state);
        }

        UseActivation(state);
    }

    /// <summary>
    /// 404 and 401 get fixed messages in ReadRewardResponseAsync rather than the generic error
    /// text.
    /// </summary>
    public async Task<ClientRewardStatusResponse> GetRewardStatusAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("api/client/rewards", cancellationToken);
        return await ReadRewardResponseAsync(response, cancellationToken);
    }

    public async Task<ClientRewardStatusResponse> ClaimRewardAsync(
        Guid campaignId,
        string source,
        CancellationToken cancellationToken = default)
    {
        // Rejects an empty campaign id and any source other than "base" or "referral" before
        // anything is sent.
        if (campaignId == Guid.Empty || source is not ("base" or "referral"))
        {
            throw new ArgumentException("红包领取信息无效，请刷新活动后重试。");
        }

        var request = new ClientRewardClaimRequest(campaignId, source);
        using var response = await _httpClient.PostAsJsonAsync(
            "api/client/rewards/claim",
            request,
            JsonOptions,
            cancellationToken);
        return await ReadRewardResponseAsync(response, cancellationToken);
    }

    /// <summary>
    /// 404 and 401 are checked before EnsureSuccessAsync so those statuses throw fixed messages
    /// instead of the server's error body; other failures fall through to the generic handling, and
    /// a null JSON body throws.
    /// </summary>
    private static async Task<ClientRewardStatusResponse> ReadRewardResponseAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException("服务端尚未开通红包功能，请稍后再试。");
        }

        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            throw new InvalidOperationException("本机连接已失效，请在托盘菜单中重新连接服务后重试。");
        }

        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ClientRewardStatusResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("未能获取红包活动信息，请稍后重试。");
    }

    /// <summary>
    /// Returns the promotion link only once it is shown to point back at this server, so no other
    /// address is handed on for copying.
    /// </summary>
    public async Task<ClientPromotionLinkResponse> GetPromotionLinkAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("api/client/promotion/link", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var promotion = await response.Content.ReadFromJsonAsync<ClientPromotionLinkResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("服务器推广链接响应为空。");
        // The link must be absolute http or https, with the same host and effective port as
        // BaseAddress, no user info, query or fragment, and a path starting with /r/ that is
        // longer than the bare /r/.
        if (!Uri.TryCreate(promotion.Link, UriKind.Absolute, out var linkUri)
            || (!string.Equals(linkUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(linkUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            || !string.Equals(linkUri.Host, _httpClient.BaseAddress!.Host, StringComparison.OrdinalIgnoreCase)
            || EffectivePort(linkUri) != EffectivePort(_httpClient.BaseAddress)
            || !string.IsNullOrEmpty(linkUri.UserInfo)
            || !string.IsNullOrEmpty(linkUri.Query)
            || !string.IsNullOrEmpty(linkUri.Fragment)
            || linkUri.AbsolutePath.Length <= 3
            || !linkUri.AbsolutePath.StartsWith("/r/", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("服务器返回的推广链接无效，已拒绝复制。");
        }

        // The ticket is the path after "/r/" and must be 40 to 256 characters of ASCII letters,
        // digits, '_' or '-'. A 39-character ticket fails, and so does any percent-encoded
        // character, because '%' is outside the set.
        var ticket = linkUri.AbsolutePath[3..];
        if (ticket.Length is < 40 or > 256
            || !ticket.All(static character => character is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-'))
        {
            throw new InvalidOperationException("服务器返回的推广链接无效，已拒绝复制。");
        }

        return promotion;
    }

    public Task<ClientPromotionLinkResponse> GetMyPromotionLinkAsync(CancellationToken cancellationToken = default)
        => GetPromotionLinkAsync(cancellationToken);

    /// <summary>
    /// When Uri reports no positive port, falls back to 443 for https and 80 for anything else, so
    /// the comparison always uses a concrete number.
    /// </summary>
    private static int EffectivePort(Uri value)
        => value.Port > 0
            ? value.Port
            : string.Equals(value.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? 443 : 80;

    /// <summary>
    /// Null or whitespace means no key. Otherwise the trimmed key must be 8 to 128 characters of
    /// letters, digits, '-', '.', '_' or '~'; char.IsLetterOrDigit also admits non-ASCII letters
    /// and digits. " abc-1234 " becomes "abc-1234", while "abc 1234" throws.
    /// </summary>
    private static string? NormalizeIdempotencyKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        if (normalized.Length is < 8 or > 128
            || normalized.Any(static character => !char.IsLetterOrDigit(character)
                && character is not ('-' or '.' or '_' or '~')))
        {
            throw new ArgumentException("幂等键格式无效。", nameof(value));
        }

        return normalized;
    }

    public async Task<WallpaperMetadataResponse> GetTodayWallpaperAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync("api/client/wallpaper/today", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<WallpaperMetadataResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("服务器响应为空。");
    }

    public async Task<SoftwareUpdateResponse> GetLatestUpdateAsync(string currentVersion, CancellationToken cancellationToken)
    {
        // The version is escaped so characters such as '+' or spaces reach the query string
        // intact.
        var url = "api/client/update/latest?currentVersion=" + Uri.EscapeDataString(currentVersion);
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SoftwareUpdateResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("服务器响应为空。");
    }

    /// <summary>
    /// ResponseHeadersRead lets the body stream to disk instead of being buffered in memory.
    /// Because of ConfigureAwait(false), continuations, and so the Report calls, may run off the
    /// caller's context.
    /// </summary>
    public async Task DownloadWallpaperAsync(
        WallpaperMetadataResponse metadata,
        string targetPath,
        IProgress<DownloadProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        // Leading slashes are stripped so the URL resolves against BaseAddress's path and not the
        // host root.
        var relativeUrl = metadata.DownloadUrl.TrimStart('/');
        using var response = await _httpClient.GetAsync(relativeUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // targetPath needs a directory part: a null or empty directory name makes this line throw.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        var tempPath = targetPath + ".download";
        // Reports 0 before any bytes arrive, so a listener learns the transfer has started.
        progress?.Report(new DownloadProgressInfo(0, 0));
        using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        using (var target = File.Create(tempPath))
        {
            var declaredLength = response.Content.Headers.ContentLength;
            // Prefers Content-Length and falls back to metadata.Length; if neither is positive, no
            // percentages are reported until the final 100.
            var expectedLength = declaredLength ?? metadata.Length;
            var buffer = new byte[128 * 1024];
            long totalRead = 0;
            var lastPercent = 0;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                totalRead += read;
                if (expectedLength > 0)
                {
                    // Capped at 99 so 100 is reported only after the hash check and move. For
                    // 5,000,000 of 10,000,000 bytes this gives 50, with speed in bytes per second
                    // since the loop began; a report goes out only when the integer percent
                    // changes.
                    var percent = (int)Math.Min(99, totalRead * 100 / expectedLength);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        var speed = stopwatch.Elapsed.TotalSeconds > 0
                            ? totalRead / stopwatch.Elapsed.TotalSeconds
                            : 0;
                        progress?.Report(new DownloadProgressInfo(percent, speed));
                    }
                }
            }
        }

        string hash;
        // The temp file is closed when the copy block ends, then read again in full to hash it.
        using (var download = File.OpenRead(tempPath))
        {
            hash = CryptoText.Sha256Hex(download);
        }

        // Hex is compared ignoring case; on a mismatch the temp file is deleted and any existing
        // target stays as it was.
        if (!string.Equals(hash, metadata.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tempPath);
            throw new InvalidOperationException("壁纸文件校验失败，已保留当前桌面。");
        }

        // Overwrites an existing target, and only after the hash has matched.
        File.Move(tempPath, targetPath, true);
        progress?.Report(new DownloadProgressInfo(100, 0));
    }

    /// <summary>
    /// Same temp-file, hash and move sequence as DownloadWallpaperAsync, without progress; here
    /// only DownloadUrl and Sha256 are required, while UpdateCache.PathFor also needs Version and
    /// FileName.
    /// </summary>
    public async Task DownloadUpdateAsync(SoftwareUpdateResponse update, string targetPath, CancellationToken cancellationToken)
    {
        if (!update.IsUpdateAvailable || string.IsNullOrWhiteSpace(update.DownloadUrl) || string.IsNullOrWhiteSpace(update.Sha256))
        {
            throw new InvalidOperationException("服务器更新信息不完整。");
        }

        var relativeUrl = update.DownloadUrl.TrimStart('/');
        using var response = await _httpClient.GetAsync(relativeUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        var tempPath = targetPath + ".download";
        using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        using (var target = File.Create(tempPath))
        {
            await source.CopyToAsync(target, cancellationToken);
        }

        string hash;
        using (var download = File.OpenRead(tempPath))
        {
            hash = CryptoText.Sha256Hex(download);
        }

        if (!string.Equals(hash, update.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tempPath);
            throw new InvalidOperationException("更新包校验失败，已取消安装。");
        }

        File.Move(tempPath, targetPath, true);
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    /// <summary>
    /// Returns on any 2xx status. Otherwise it tries to read an ApiErrorResponse; a read or parse
    /// failure, or a null Error, gives a message that holds only the numeric status, such as 503.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        ApiErrorResponse? error = null;
        try
        {
            error = await response.Content.ReadFromJsonAsync<ApiErrorResponse>(JsonOptions, cancellationToken);
        }
        catch
        {
            // Keep the status code fallback below.
        }

        throw new InvalidOperationException(error?.Error ?? $"服务器返回错误：{(int)response.StatusCode}");
    }
}
