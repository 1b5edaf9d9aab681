/*
 * Runs the main window end to end through Shell: the start page, refusal of the test area and of
 * other sites, the context and application menus, the update check, and document popups. Each test
 * creates its Shell on the UI thread and acts through the core's simulated clicks and window
 * requests. Before asserting on Status, Source or the owned forms, it waits with Shell.Until or
 * pumps messages with Application.DoEvents.
 */
using Xunit;

namespace JalvoTec.Tests;

public sealed class MainWindowTests
{
    private const string Notice = "Cette application utilise uniquement l’espace principal de JalvoTec.";

    [Fact]
    public void StartsOnTheHomePage() => Shell.OnUiThread(() =>
    {
        using var shell = new Shell();
        Assert.Equal("https://jalvotec.fr/", shell.Core.Source);
        // The user agent keeps its default text and ends with the app token and
        // DesktopSettings.Version. Exactly one document script is registered.
        Assert.EndsWith(" JalvoTecWindows/" + DesktopSettings.Version, shell.Core.Settings.UserAgent);
        Assert.Contains("JalvoTecDesktop", shell.Core.DocumentScripts.Single());
        Assert.Contains("application-started", File.ReadAllText(Path.Combine(shell.Settings.DataDirectory, "diagnostic.log")));
    });

    [Fact]
    public void InquiryLinkIsTheFirstPageLoaded() => Shell.OnUiThread(() =>
    {
        using var shell = new Shell("https://jalvotec.fr/inquiry/42");
        Assert.Equal("https://jalvotec.fr/inquiry/42", shell.Core.Source);
    });

    [Fact]
    public void TestAreaIsRefusedWithTheNotice() => Shell.OnUiThread(() =>
    {
        using var shell = new Shell();
        shell.Core.ClickLink("https://test.jalvotec.fr/dossiers");
        Shell.Until(() => shell.Status == Notice);
        // One more message pump lets any pending navigation run, so the check below shows that the
        // source stayed on the home page.
        Application.DoEvents();
        Assert.Equal("https://jalvotec.fr/", shell.Core.Source);
        Assert.False(shell.RetryOffered);
        // Frames follow the same rule as the top page: the test area is refused and the main
        // origin is allowed.
        Assert.False(shell.Core.NavigateFrame("https://test.jalvotec.fr/cadre"));
        Assert.True(shell.Core.NavigateFrame("https://jalvotec.fr/cadre"));
    });

    [Fact]
    public void StartOnTheTestAreaReturnsHome() => Shell.OnUiThread(() =>
    {
        // waitReady is false because the start page is not the final one. Core may still be null
        // at first, which is why the wait uses the null-conditional.
        using var shell = new Shell("https://test.jalvotec.fr/", waitReady: false);
        Shell.Until(() => shell.Core?.Source == "https://jalvotec.fr/" && shell.Status == "Prêt");
    });

    [Fact]
    public void LinkToAnotherSiteIsCanceledWithoutAFailure() => Shell.OnUiThread(() =>
    {
        using var shell = new Shell();
        var logged = File.ReadAllText(Path.Combine(shell.Settings.DataDirectory, "diagnostic.log"));
        shell.Core.ClickLink("https://example.org/");
        shell.Core.ClickLink("https://jalvotec.fr/dossiers");
        Shell.Until(() => shell.Core.Source == "https://jalvotec.fr/dossiers");
        shell.Core.ClickLink("https://example.org/");
        // A canceled link changes nothing, so there is no state to wait for. Twenty pumps give any
        // stray handling a chance to show before the asserts run.
        for (var pass = 0; pass < 20; pass++) Application.DoEvents();
        Assert.Equal("Prêt", shell.Status);
        Assert.False(shell.RetryOffered);
        Assert.Equal("https://jalvotec.fr/dossiers", shell.Core.Source);
        // The log is compared with its content from before the clicks, so a canceled link must
        // write nothing to it.
        Assert.Equal(logged, File.ReadAllText(Path.Combine(shell.Settings.DataDirectory, "diagnostic.log")));
    });

    [Fact]
    public void ContextMenuHasNoBackOrForward() => Shell.OnUiThread(() =>
    {
        using var shell = new Shell();
        Assert.Equal(["reload", "saveAs", "print"], shell.Core.RequestContextMenu());
    });

    [Fact]
    public void ApplicationMenuGoesHomeAndQuits() => Shell.OnUiThread(() =>
    {
        using var shell = new Shell();
        shell.Core.ClickLink("https://jalvotec.fr/dossiers");
        Shell.Until(() => shell.Core.Source == "https://jalvotec.fr/dossiers");
        shell.Click("Accueil");
        Shell.Until(() => shell.Core.Source == "https://jalvotec.fr/");
        shell.Click("Quitter");
        // Quitter disposes the window before Click returns, so no wait is needed.
        Assert.True(shell.Window.IsDisposed);
    });

    [Fact]
    public void ManualUpdateCheckOnACopyNotInstalled() => Shell.OnUiThread(() =>
    {
        using var shell = new Shell();
        shell.Click("Rechercher une mise à jour");
        Shell.Until(() => shell.Status == "Installez JalvoTec avec son installateur pour recevoir les mises à jour.");
    });

    [Fact]
    public void DocumentPopupOpensOwnedAndBlocksTheRestart() => Shell.OnUiThread(() =>
    {
        using var shell = new Shell();
        shell.Core.OpenWindow("https://test.jalvotec.fr/facture.pdf");
        Assert.Equal(Notice, shell.Status);
        // A popup to the test area is refused with the same notice and opens no window.
        Assert.Empty(shell.Window.OwnedForms);

        // A blob URL on the main origin is allowed. It opens in an owned DocumentWindow that holds
        // one WebView2, and links inside it that lead to other sites are canceled too.
        shell.Core.OpenWindow("blob:https://jalvotec.fr/4f2a");
        Shell.Until(() => shell.Window.OwnedForms.Length == 1);
        var popup = Assert.IsType<DocumentWindow>(shell.Window.OwnedForms[0]);
        var view = popup.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single();
        Shell.Until(() => view.CoreWebView2?.Source == "blob:https://jalvotec.fr/4f2a");
        Assert.True(popup.Visible);
        view.CoreWebView2!.ClickLink("https://example.org/");
        for (var pass = 0; pass < 20; pass++) Application.DoEvents();
        Assert.Equal("blob:https://jalvotec.fr/4f2a", view.CoreWebView2.Source);

        var banner = shell.Window.Controls.OfType<UpdateBanner>().Single();
        banner.ShowOffer("2.0.0");
        // While the popup is still open, accepting the restart is refused with a status that asks
        // the user to close it.
        banner.Controls.OfType<Button>().Single(button => button.Text == "Mettre à jour et relancer").PerformClick();
        Shell.Until(() => shell.Status == "Fermez la fenêtre du document avant de relancer JalvoTec.");
    });
}
