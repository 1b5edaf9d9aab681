namespace JalvoTec;

/// <summary>
/// Règles d’adresse : seul l’espace principal https://jalvotec.fr s’affiche, l’espace de test jamais.
/// </summary>
internal static class DesktopSecurity
{
    private const string MainHost = "jalvotec.fr";
    private const string TestHost = "test.jalvotec.fr";
    private const string InquiryScheme = "jalvotec:";

    /// <summary>
    /// The single origin https://jalvotec.fr: other hosts, http, other ports, blob: and about: are not public.
    /// </summary>
    internal static bool IsPublicPage(string? uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var address)
        && address.Scheme == Uri.UriSchemeHttps
        && string.Equals(address.Host, MainHost, StringComparison.OrdinalIgnoreCase)
        && address.IsDefaultPort;

    internal static bool IsTestArea(string? uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var address)
        && string.Equals(address.Host, TestHost, StringComparison.OrdinalIgnoreCase);

    internal static bool IsLogin(string? uri) =>
        IsPublicPage(uri) && new Uri(uri!).AbsolutePath == "/login.html";

    /// <summary>
    /// The window goes home after a refused test-area page only when it shows no public page yet.
    /// </summary>
    internal static bool ShouldReturnToProduction(string uri, string? currentPage) =>
        IsTestArea(uri) && !IsPublicPage(currentPage);

    /// <summary>
    /// Maps the launch argument jalvotec://inquiry/42?tab=notes to https://jalvotec.fr/inquiry/42?tab=notes.
    /// Anything else, or a result outside the public site, gives null.
    /// </summary>
    internal static string? InquiryDestination(string argument)
    {
        if (argument is null || !argument.StartsWith(InquiryScheme, StringComparison.OrdinalIgnoreCase))
            return null;
        var destination = "https://" + MainHost + "/" + argument.Substring(InquiryScheme.Length).TrimStart('/');
        return IsPublicPage(destination) ? new Uri(destination).AbsoluteUri : null;
    }
}
