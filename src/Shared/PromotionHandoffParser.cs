namespace Wallpaper.Shared;

/// <summary>
/// Invite hand-off links of the form torbetec://activate?ticket=&lt;ticket&gt;, where the ticket is 40 to
/// 256 URL-safe characters.
/// </summary>
public static class PromotionHandoffParser
{
    public const string Scheme = "torbetec";
    private const string Host = "activate";
    private const string TicketParameter = "ticket=";

    public static string BuildUri(string ticket)
    {
        if (!TryNormalizeTicket(ticket, out var normalized))
        {
            throw new ArgumentException("邀请票据无效。", nameof(ticket));
        }

        return $"{Scheme}://{Host}?{TicketParameter}{normalized}";
    }

    /// <summary>
    /// Accepts only the torbetec scheme, the host "activate", no user, port, path or fragment, and
    /// a query that is a single ticket parameter.
    /// </summary>
    public static bool TryParseUri(string? value, out string? ticket)
    {
        ticket = null;
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value!.Trim(), UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !uri.IsDefaultPort
            || uri.AbsolutePath is not ("" or "/")
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }

        var query = uri.Query.TrimStart('?');
        if (query.Contains('&') || !query.StartsWith(TicketParameter, StringComparison.Ordinal))
        {
            return false;
        }

        if (!TryNormalizeTicket(Uri.UnescapeDataString(query.Substring(TicketParameter.Length)), out var normalized))
        {
            return false;
        }

        ticket = normalized;
        return true;
    }

    /// <summary>Trims the ticket and accepts 40 to 256 characters of A-Z, a-z, 0-9, '_' and '-'.</summary>
    public static bool TryNormalizeTicket(string? value, out string ticket)
    {
        ticket = value?.Trim() ?? string.Empty;
        if (ticket.Length is >= 40 and <= 256 && ticket.All(IsTicketCharacter))
        {
            return true;
        }

        ticket = string.Empty;
        return false;
    }

    private static bool IsTicketCharacter(char character)
        => character is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-';
}
