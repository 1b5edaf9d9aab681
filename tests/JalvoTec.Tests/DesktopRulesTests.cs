/*
 * Pins the URL rules of DesktopSecurity with table-driven cases, and checks how the diagnostic log
 * appends. Each theory row is one input with its expected answer, so a changed rule shows up as a
 * failing row.
 */
using Xunit;

namespace JalvoTec.Tests;

public sealed class DesktopRulesTests
{
    /// <summary>
    /// A public page needs the https scheme, the host jalvotec.fr in any letter case, the default
    /// port and no subdomain. Relative, null, blob and about URIs are all rejected.
    /// </summary>
    [Theory]
    [InlineData("https://jalvotec.fr/", true)]
    [InlineData("https://JALVOTEC.fr/dossiers?id=3", true)]
    [InlineData(null, false)]
    [InlineData("/login.html", false)]
    [InlineData("http://jalvotec.fr/", false)]
    [InlineData("https://jalvotec.fr:8443/", false)]
    [InlineData("https://test.jalvotec.fr/", false)]
    [InlineData("https://www.jalvotec.fr/", false)]
    [InlineData("https://jalvotec.fr.example.org/", false)]
    [InlineData("blob:https://jalvotec.fr/1234", false)]
    [InlineData("about:blank", false)]
    public void PublicPageIsOnlyTheMainHttpsOrigin(string? uri, bool expected) =>
        Assert.Equal(expected, DesktopSecurity.IsPublicPage(uri));

    /// <summary>
    /// Unlike the public check, the test area matches on the host alone, so http and a non-default
    /// port still count. A path that only contains the host name does not.
    /// </summary>
    [Theory]
    [InlineData("https://test.jalvotec.fr/", true)]
    [InlineData("http://TEST.jalvotec.fr:8080/login.html", true)]
    [InlineData("https://jalvotec.fr/test.jalvotec.fr", false)]
    [InlineData("https://test.jalvotec.fr.example.org/", false)]
    [InlineData(null, false)]
    public void TestAreaIsItsHostOnAnyScheme(string? uri, bool expected) =>
        Assert.Equal(expected, DesktopSecurity.IsTestArea(uri));

    /// <summary>
    /// Only the exact path /login.html on the main host counts. A query string is allowed, but an
    /// extra path segment is not.
    /// </summary>
    [Theory]
    [InlineData("https://jalvotec.fr/login.html", true)]
    [InlineData("https://jalvotec.fr/login.html?retour=1", true)]
    [InlineData("https://jalvotec.fr/login.html/extra", false)]
    [InlineData("https://test.jalvotec.fr/login.html", false)]
    [InlineData("https://jalvotec.fr/", false)]
    public void LoginIsTheMainSiteLoginPage(string uri, bool expected) =>
        Assert.Equal(expected, DesktopSecurity.IsLogin(uri));

    /// <summary>
    /// Returning to production needs a test-area address and no real page shown yet, and
    /// about:blank counts as no page. A non-test address never triggers it.
    /// </summary>
    [Theory]
    [InlineData("https://test.jalvotec.fr/", null, true)]
    [InlineData("https://test.jalvotec.fr/", "about:blank", true)]
    [InlineData("https://test.jalvotec.fr/", "https://jalvotec.fr/dossiers", false)]
    [InlineData("https://example.org/", null, false)]
    public void ReturnsHomeOnlyWhenNoPublicPageWasShown(string uri, string? currentPage, bool expected) =>
        Assert.Equal(expected, DesktopSecurity.ShouldReturnToProduction(uri, currentPage));

    [Theory]
    [InlineData("jalvotec://inquiry/42?tab=notes", "https://jalvotec.fr/inquiry/42?tab=notes")]
    [InlineData("JalvoTec://inquiry/42", "https://jalvotec.fr/inquiry/42")]
    [InlineData("jalvotec://", "https://jalvotec.fr/")]
    [InlineData("https://example.org/", null)]
    [InlineData("https://jalvotec.fr/inquiry/42", null)]
    [InlineData("pas une adresse", null)]
    [InlineData("", null)]
    public void InquiryLinkMapsToTheMainSite(string argument, string? expected) =>
        Assert.Equal(expected, DesktopSecurity.InquiryDestination(argument));

    [Fact]
    public void LogAppendsOneLinePerEvent()
    {
        var settings = Shell.NewSettings();
        settings.Log("first-event");
        settings.Log("second-event");
        var lines = File.ReadAllLines(Path.Combine(settings.DataDirectory, "diagnostic.log"));
        Assert.Equal(2, lines.Length);
        // Each line ends with a space and then the event name, after whatever prefix Log writes
        // first.
        Assert.EndsWith(" first-event", lines[0]);
        Assert.EndsWith(" second-event", lines[1]);
    }
}
