/*
 * Drives the credential messages that a page posts to the desktop host and checks what the host
 * posts back. The first test saves, lists and forgets accounts on the login page and inspects the
 * stored file. The second shows that messages from other pages, and malformed messages, change
 * nothing. Each test builds its Shell on the UI thread and posts raw JSON through the core.
 */
using System.Text;
using Xunit;

namespace JalvoTec.Tests;

public sealed class CredentialTests
{
    private const string Login = "https://jalvotec.fr/login.html";

    [Fact]
    public void LoginPageSavesListsAndForgetsAccounts() => Shell.OnUiThread(() =>
    {
        using var shell = new Shell(Login);
        var core = shell.Core;
        core.PostFromPage("""{"type":"credentials-save","username":"marie","password":"premier"}""");
        core.PostFromPage("""{"type":"credentials-save","username":"paul","password":"Tr0mpette!"}""");
        // Saving "MARIE" replaces the earlier "marie" entry, so usernames match without regard to
        // case. The replaced account moves to the end of the list, after "paul".
        core.PostFromPage("""{"type":"credentials-save","username":"MARIE","password":"second"}""");
        core.PostFromPage("""{"type":"credentials-list"}""");
        Assert.Equal(
            """{"type":"credentials-list","accounts":[{"username":"paul","password":"Tr0mpette!"},{"username":"MARIE","password":"second"}]}""",
            core.PageMessage);
        var file = Path.Combine(shell.Settings.DataDirectory, "credentials.dat");
        // The password must not appear as plain UTF-8 text in the stored file.
        Assert.DoesNotContain("Tr0mpette!", Encoding.UTF8.GetString(File.ReadAllBytes(file)));

        shell.Click("Oublier tous les comptes mémorisés");
        Shell.Until(() => shell.Status == "Les identifiants enregistrés sur cet appareil ont été oubliés.");
        Assert.False(File.Exists(file));
        // Forgetting must also run a page script that contains this marker.
        Assert.Contains("jalvotec-credentials-forgotten", core.LastScript);
        core.PostFromPage("""{"type":"credentials-list"}""");
        Assert.Equal("""{"type":"credentials-list","accounts":[]}""", core.PageMessage);
    });

    [Fact]
    public void OtherPagesAndMalformedMessagesAreIgnored() => Shell.OnUiThread(() =>
    {
        using var shell = new Shell("https://jalvotec.fr/dossiers");
        var core = shell.Core;
        core.PostFromPage("""{"type":"credentials-save","username":"marie","password":"secret"}""");
        core.PostFromPage("""{"type":"credentials-list"}""");
        // Off the login page no reply is posted at all, not even an empty list.
        Assert.Null(core.PageMessage);

        core.ClickLink(Login);
        Shell.Until(() => core.Source == Login);
        core.PostFromPage("{pas du json");
        core.PostFromPage("\"credentials-list\"");
        // An empty password, a missing username and an unknown type are each dropped, so the final
        // list stays empty.
        core.PostFromPage("""{"type":"credentials-save","username":"marie","password":""}""");
        core.PostFromPage("""{"type":"credentials-save","password":"secret"}""");
        core.PostFromPage("""{"type":"autre","username":"marie","password":"secret"}""");
        core.PostFromPage("""{"type":"credentials-list"}""");
        Assert.Equal("""{"type":"credentials-list","accounts":[]}""", core.PageMessage);
    });
}
