/*
 * Defines an immutable snapshot of status text, busy and setting flags, preview path, optional
 * date and download percent, and artist and title.
 */
namespace Wallpaper.Client;

/// <summary>
/// Being a record, two states with equal members compare equal, and a changed state is a new copy.
/// </summary>
internal sealed record DesktopViewState(
    string Status,
    bool IsRefreshing,
    bool IsRegistering,
    bool IsSaving,
    bool IsSharing,
    bool IsCheckingUpdate,
    bool RewardBusy,
    bool HasRegistration,
    bool StartupEnabled,
    bool AutoUpdateEnabled,
    ClientProxyMode ProxyMode,
    string PreviewPath,
    DateOnly? EffectiveDate,
    int? DownloadPercent,
    string Artist,
    string Title);
