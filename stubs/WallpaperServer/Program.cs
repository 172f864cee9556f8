// Stand-in for the wallpaper service at https://torbetec.example, which can't be had here. It answers
// the client's endpoints with the client's own contract (src/Shared): devices and tokens, promotion
// tickets and invite referrals, red packets, today's wallpaper and updates, all kept in memory or read
// from its folders. Settings (arguments --Name=value or environment): WallpaperFolder, UpdateFolder,
// CertificatePath, CertificateKeyPath, and --urls for the address.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Wallpaper.Shared;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;
string Folder(string name, string fallback) => Path.GetFullPath(settings[name] ?? Path.Combine(builder.Environment.ContentRootPath, fallback));
var wallpaperFolder = Folder("WallpaperFolder", "wallpapers");
var updateFolder = Folder("UpdateFolder", "updates");
var certificatePath = settings["CertificatePath"];
if (certificatePath is not null)
{
    var certificate = X509Certificate2.CreateFromPemFile(certificatePath, settings["CertificateKeyPath"]);
    builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
}

var app = builder.Build();
var service = new WallpaperService(Guid.NewGuid(), "每日壁纸红包");

app.MapPost("api/client/register", (ClientRegistrationRequest request) =>
    string.IsNullOrWhiteSpace(request.DeviceId) || string.IsNullOrWhiteSpace(request.DeviceName)
        ? Error(HttpStatusCode.BadRequest, "设备信息不完整。")
        : Results.Ok(service.Register(request.DeviceId, request.DeviceName)));

app.MapPost("api/client/activate", (ActivationRequest _) =>
    Error(HttpStatusCode.Forbidden, "激活码无效：服务已停止发放激活码。"));

app.MapPost("api/client/activate-by-invite", (HttpRequest http, InviteActivationRequest request) =>
    service.Authenticate(http) is not { } device
        ? Error(HttpStatusCode.Unauthorized, "设备未登记或凭据无效。")
        : service.ActivateByInvite(device, request) is { } response
            ? Results.Ok(response)
            : Error(HttpStatusCode.BadRequest, "邀请票据无效或已失效。"));

app.MapGet("api/client/promotion/link", (HttpRequest http) =>
    service.Authenticate(http) is not { } device
        ? Error(HttpStatusCode.Unauthorized, "设备未登记或凭据无效。")
        : Results.Ok(new ClientPromotionLinkResponse($"{http.Scheme}://{http.Host}/r/{service.TicketFor(device)}")));

app.MapGet("api/client/rewards", (HttpRequest http) =>
    service.Authenticate(http) is not { } device
        ? Results.Unauthorized()
        : Results.Ok(service.RewardStatus(device)));

app.MapPost("api/client/rewards/claim", (HttpRequest http, ClientRewardClaimRequest request) =>
{
    if (service.Authenticate(http) is not { } device)
    {
        return Results.Unauthorized();
    }

    var refusal = service.Claim(device, request);
    return refusal is null ? Results.Ok(service.RewardStatus(device)) : Error(HttpStatusCode.Conflict, refusal);
});

app.MapGet("api/client/wallpaper/today", () =>
{
    var files = Files(wallpaperFolder, ".png", ".jpg", ".jpeg", ".bmp", ".webp");
    if (files.Length == 0)
    {
        return Error(HttpStatusCode.NotFound, "今天没有可用的壁纸。");
    }

    var today = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Unspecified);
    var file = files[DateOnly.FromDateTime(today).DayNumber % files.Length];
    var name = Path.GetFileNameWithoutExtension(file);
    var separator = name.IndexOf(" - ", StringComparison.Ordinal);
    var sha256 = Sha256Of(file);
    return Results.Ok(new WallpaperMetadataResponse(
        new Guid(Convert.FromHexString(sha256[..32])),
        separator < 0 ? name : name[(separator + 3)..],
        separator < 0 ? string.Empty : name[..separator],
        today,
        Path.GetFileName(file),
        ContentType(file),
        new FileInfo(file).Length,
        sha256,
        "/api/client/wallpaper/files/" + Uri.EscapeDataString(Path.GetFileName(file))));
});

app.MapGet("api/client/update/latest", (string? currentVersion) =>
{
    var newest = Files(updateFolder)
        .Select(file => (File: file, Version: Version.TryParse(Path.GetFileNameWithoutExtension(file), out var version) ? version : null))
        .Where(entry => entry.Version is not null)
        .OrderByDescending(entry => entry.Version)
        .FirstOrDefault();
    if (newest.File is null || !Version.TryParse(currentVersion, out var current) || newest.Version! <= current)
    {
        return Results.Ok(new SoftwareUpdateResponse(false, null, null, null, null, null));
    }

    var fileName = Path.GetFileName(newest.File);
    return Results.Ok(new SoftwareUpdateResponse(
        true,
        newest.Version!.ToString(),
        fileName,
        ContentType(newest.File),
        Sha256Of(newest.File),
        "/api/client/update/files/" + Uri.EscapeDataString(fileName)));
});

app.MapGet("api/client/wallpaper/files/{name}", (string name) => ServeFile(wallpaperFolder, name));
app.MapGet("api/client/update/files/{name}", (string name) => ServeFile(updateFolder, name));

app.Run();

static IResult Error(HttpStatusCode status, string message) => Results.Json(new ApiErrorResponse(message), statusCode: (int)status);

static string[] Files(string folder, params string[] extensions) => Directory.Exists(folder)
    ? Directory.GetFiles(folder)
        .Where(file => extensions.Length == 0 || extensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
        .Order(StringComparer.Ordinal)
        .ToArray()
    : [];

static string Sha256Of(string file)
{
    using var stream = File.OpenRead(file);
    return CryptoText.Sha256Hex(stream);
}

static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
{
    ".png" => "image/png",
    ".jpg" or ".jpeg" => "image/jpeg",
    ".bmp" => "image/bmp",
    ".webp" => "image/webp",
    ".exe" => "application/x-msdownload",
    ".zip" => "application/zip",
    ".msi" => "application/x-msi",
    _ => "application/octet-stream",
};

static IResult ServeFile(string folder, string name)
{
    var path = Path.Combine(folder, name);
    return Path.GetFileName(name) == name && File.Exists(path)
        ? Results.File(path, ContentType(path))
        : Error(HttpStatusCode.NotFound, "文件不存在。");
}
