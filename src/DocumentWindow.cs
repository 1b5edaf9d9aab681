using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JalvoTec;

/// <summary>
/// Fenêtre de document ouverte par le site (factures, pièces jointes), détenue par la fenêtre principale.
/// </summary>
internal sealed class DocumentWindow : Form
{
    private readonly CoreWebView2Environment environment;
    private readonly DesktopSettings settings;
    private readonly WebView2 browser;

    internal DocumentWindow(CoreWebView2Environment environment, DesktopSettings settings)
    {
        this.environment = environment;
        this.settings = settings;
        Text = "JalvoTec — Document";
        Width = 1000;
        Height = 760;
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterParent;
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        browser = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(browser);
        FormClosed += (_, _) => browser.Dispose();
    }

    /// <summary>
    /// Returns the view's core not yet navigated: WebView2 navigates it to the requested address
    /// once the main window sets it as NewWindow.
    /// </summary>
    internal async Task<CoreWebView2> InitializeAsync()
    {
        await browser.EnsureCoreWebView2Async(environment).WaitAsync(TimeSpan.FromSeconds(30));
        var core = browser.CoreWebView2;
        // The same restrictions as the main window's view.
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsSwipeNavigationEnabled = false;
        core.DocumentTitleChanged += (_, _) =>
        {
            if (!IsDisposed && !string.IsNullOrWhiteSpace(core.DocumentTitle)) Text = core.DocumentTitle;
        };
        core.WindowCloseRequested += (_, _) => Close();
        core.NavigationStarting += (_, args) =>
        {
            // The main window's rule: only public pages and the main site's blob documents load
            // here; other pages go to the default browser when the user started them, the test
            // area never.
            if (DesktopSecurity.IsPublicPage(args.Uri) ||
                args.Uri.StartsWith("blob:https://jalvotec.fr/", StringComparison.Ordinal))
                return;
            args.Cancel = true;
            if (args.IsUserInitiated && !DesktopSecurity.IsTestArea(args.Uri))
                DesktopSettings.OpenExternal(args.Uri);
        };
        settings.Log("document-opened");
        return core;
    }
}
