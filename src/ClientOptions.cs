/*
 * Resolves any configured server address to the official base URL. Blank, retired, unparsable or
 * non-official input all fall back to the default, and an accepted value keeps only its scheme,
 * host and port. UpdateRetiredServerBaseUrl applies this to a stored state and reports whether
 * anything changed.
 */
namespace Wallpaper.Client;

public static class ClientOptions
{
    public const string OfficialServerBaseUrl = "https://torbetec.example";
    public const string DefaultServerBaseUrl = OfficialServerBaseUrl;

    public static string NormalizeServerBaseUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return DefaultServerBaseUrl;
        }

        var normalized = value.Trim().TrimEnd('/');
        if (RetiredServerBaseUrls.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            return DefaultServerBaseUrl;
        }

        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var parsedUri))
        {
            return DefaultServerBaseUrl;
        }

        var normalizedValue = parsedUri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        if (!IsOfficialServerBaseUrl(normalizedValue))
        {
            return DefaultServerBaseUrl;
        }

        return normalizedValue;
    }

    public static bool UpdateRetiredServerBaseUrl(ActivationState state)
    {
        var normalizedValue = NormalizeServerBaseUrl(state.ServerBaseUrl);
        // The comparison is ordinal, so a stored value that differs only in case or a trailing
        // slash is still rewritten and reported as changed.
        if (string.Equals(state.ServerBaseUrl, normalizedValue, StringComparison.Ordinal))
        {
            return false;
        }

        state.ServerBaseUrl = normalizedValue;
        return true;
    }

    private static bool IsOfficialServerBaseUrl(string value)
    {
        return string.Equals(
            value,
            OfficialServerBaseUrl,
            StringComparison.OrdinalIgnoreCase);
    }

    private static readonly string[] RetiredServerBaseUrls =
    {
        "http://203.0.113.14",
        "http://203.0.113.77",
        "https://203.0.113.77"
    };
}
