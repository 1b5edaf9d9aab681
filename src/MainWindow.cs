/*
 * Hosts the site in a WebView2 control inside a WinForms window, with a menu, a status strip and
 * an update banner. The constructor builds and wires the controls. The Shown handler starts update
 * checks and calls InitializeAsync, which creates the WebView2 environment from the profile
 * directory, configures the core and injects an identity object. It then hooks navigation, popup
 * and failure handlers before the first navigation. OnNavigationStarting and OnNewWindowRequested
 * filter destinations through DesktopSecurity and send other user-opened links to the external
 * browser. RestartForUpdateAsync asks the page, through CanRestartAsync, whether restarting now
 * would lose work.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JalvoTec;

/// <summary>
/// Created by Program.Main and run as the main window; document popups are shown owned by it, which
/// CanRestartAsync relies on.
/// </summary>
internal sealed class MainWindow : Form
{
    private readonly DesktopSettings settings;
    private readonly CredentialStore credentials;
    private readonly UpdateService updates;
    private readonly WebView2 browser;
    private readonly StatusStrip status;
    private readonly ToolStripStatusLabel statusText;
    private readonly ToolStripButton retry;
    private readonly UpdateBanner updateBanner;
    private readonly System.Windows.Forms.Timer navigationTimer;
    /// <summary>
    /// NavigationCompleted also fires for navigations canceled in OnNavigationStarting, to the test
    /// area or to other sites. Their IDs are kept here so the completion handler skips them.
    /// Otherwise it would replace the status with a failure message and a retry button.
    /// </summary>
    private readonly HashSet<ulong> canceledNavigations = [];
    /// <summary>
    /// Null until the first successful CreateAsync, then kept so later retries reuse it and
    /// DocumentWindow popups share the same profile environment.
    /// </summary>
    private CoreWebView2Environment? environment;
    /// <summary>
    /// Either the inquiry URL from the command line or the configured home page, used only for the
    /// first navigation; the Accueil menu item always goes to HomeUrl.
    /// </summary>
    private readonly string startUrl;
    /// <summary>
    /// True while InitializeAsync runs, so a retry click during startup does not start a second
    /// initialization.
    /// </summary>
    private bool initializing;
    /// <summary>
    /// Set once the core is configured and never reset, so later retries reload the page instead of
    /// reinitializing.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Guards RestartForUpdateAsync against reentry while its checks and dialog are pending.
    /// </summary>
    private bool restartRequested;
    /// <summary>
    /// Last successfully loaded URL that IsPublicPage accepted; passed to ShouldReturnToProduction
    /// when a test-area navigation is canceled.
    /// </summary>
    private string? currentPage;

    internal MainWindow(DesktopSettings settings, string? inquiryUrl = null, bool firstInstance = true)
    {
        this.settings = settings;
        startUrl = inquiryUrl ?? settings.HomeUrl;
        credentials = new CredentialStore(settings);
        updates = new UpdateService(settings);
        Text = "JalvoTec";
        Width = 1440;
        Height = 940;
        MinimumSize = new Size(800, 580);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        BackColor = Color.FromArgb(248, 250, 252);
        browser = new WebView2 { Dock = DockStyle.Fill };
        status = new StatusStrip();
        statusText = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        retry = new ToolStripButton("Réessayer") { Visible = false };
        updateBanner = new UpdateBanner();
        // 45 s limit per navigation. It starts when an allowed navigation begins and stops on
        // completion or when a navigation is canceled here, as its completion is then skipped.
        navigationTimer = new System.Windows.Forms.Timer { Interval = 45_000 };
        var menu = CreateMenu();
        MainMenuStrip = menu;
        status.Items.AddRange([statusText, retry]);
        // Controls added later are docked first, so the menu claims its edge before the banner and
        // status strip, and the Fill browser, added first, gets the space left.
        Controls.Add(browser);
        Controls.Add(status);
        Controls.Add(updateBanner);
        Controls.Add(menu);
        // One button serves both kinds of failure: once loaded it reloads the current page; before
        // that it calls InitializeAsync again, which the initializing flag keeps from overlapping.
        retry.Click += async (_, _) =>
        {
            if (loaded) browser.CoreWebView2.Reload();
            else await InitializeAsync();
        };
        updateBanner.InstallRequested += async () => await RestartForUpdateAsync();
        updateBanner.Deferred += () => SetStatus("La mise à jour sera appliquée au prochain lancement de JalvoTec.");
        // UpdateService events go through PostToUi so they can touch controls from any thread and
        // are dropped once the window is closing.
        updates.StatusChanged += message => PostToUi(() => SetStatus(message));
        updates.UpdateReady += version => PostToUi(() => updateBanner.ShowOffer(version));
        // The timer is stopped first so it fires once per navigation; the null-conditional covers
        // a tick before the core exists.
        navigationTimer.Tick += (_, _) =>
        {
            navigationTimer.Stop();
            browser.CoreWebView2?.Stop();
            SetStatus("Le chargement prend trop de temps. Vérifiez votre connexion puis réessayez.", true);
        };
        Shown += async (_, _) =>
        {
            // Only the first instance runs automatic update checks, but a second instance opened
            // for an inquiry link still initializes its own window.
            if (firstInstance) updates.StartAutomaticChecks();
            await InitializeAsync();
        };
        FormClosed += (_, _) =>
        {
            navigationTimer.Dispose();
            updates.Dispose();
            browser.Dispose();
        };
    }

    private MenuStrip CreateMenu()
    {
        var menu = new MenuStrip();
        var application = new ToolStripMenuItem("Application");
        application.DropDownItems.Add("Accueil", null, (_, _) =>
        {
            // CoreWebView2 is null until initialization finishes, so these menu actions do nothing
            // before loaded is set.
            if (loaded) browser.CoreWebView2.Navigate(settings.HomeUrl);
        });
        application.DropDownItems.Add("Actualiser", null, (_, _) =>
        {
            if (loaded) browser.CoreWebView2.Reload();
        });
        application.DropDownItems.Add(new ToolStripSeparator());
        application.DropDownItems.Add("Rechercher une mise à jour", null, async (_, _) => await updates.CheckAsync(true));
        application.DropDownItems.Add("Oublier tous les comptes mémorisés", null, async (_, _) =>
        {
            try
            {
                // Stored accounts are cleared first; if the login page is showing, a custom event
                // tells it so, and an exception in either step shows the failure message.
                credentials.Forget();
                if (loaded && DesktopSecurity.IsLogin(browser.CoreWebView2.Source))
                    await browser.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new Event('jalvotec-credentials-forgotten'));");
                SetStatus("Les identifiants enregistrés sur cet appareil ont été oubliés.");
            }
            catch (Exception)
            {
                SetStatus("Impossible d’oublier les identifiants. Réessayez.", true);
            }
        });
        application.DropDownItems.Add("Ouvrir le diagnostic local", null, (_, _) =>
        {
            try
            {
                // Creating the directory first lets explorer open it even on a fresh install;
                // ArgumentList passes the path as one argument, spaces included.
                Directory.CreateDirectory(settings.DataDirectory);
                Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { settings.DataDirectory } });
            }
            catch (Exception)
            {
                SetStatus("Impossible d’ouvrir le dossier de diagnostic.");
            }
        });
        application.DropDownItems.Add(new ToolStripSeparator());
        application.DropDownItems.Add("Quitter", null, (_, _) => Close());
        menu.Items.Add(application);
        var about = new ToolStripMenuItem("À propos");
        about.Click += (_, _) => MessageBox.Show(this, $"JalvoTec {DesktopSettings.Version}\nWindows — {Environment.OSVersion.Version}\nVos données restent sur jalvotec.fr.", "JalvoTec");
        menu.Items.Add(about);
        return menu;
    }

    private async Task InitializeAsync()
    {
        // Returns at once while another call is running or after success, so the Shown handler and
        // retry clicks can call it freely.
        if (initializing || loaded)
            return;
        initializing = true;
        SetStatus("Ouverture de JalvoTec…");
        try
        {
            Directory.CreateDirectory(settings.ProfileDirectory);
            // The environment is created once and reused on retries; a null runtime folder uses
            // the installed runtime, and each WaitAsync caps its step at 30 seconds, so a timeout
            // lands in the generic catch.
            environment ??= await CoreWebView2Environment.CreateAsync(
                    null,
                    settings.ProfileDirectory)
                .WaitAsync(TimeSpan.FromSeconds(30));
            await browser.EnsureCoreWebView2Async(environment).WaitAsync(TimeSpan.FromSeconds(30));
            // The window may have closed during the awaits, and the core must not be configured
            // then.
            if (IsDisposed)
                return;
            var core = browser.CoreWebView2;
            // Appending keeps the default user agent and adds a token carrying the app version for
            // the site.
            core.Settings.UserAgent += $" JalvoTecWindows/{DesktopSettings.Version}";
            // Browser password saving and autofill are off; stored accounts go through
            // CredentialStore via the CredentialBridge message handler wired below.
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsSwipeNavigationEnabled = false;
            var identity = System.Text.Json.JsonSerializer.Serialize(new
            {
                platform = "windows",
                version = DesktopSettings.Version,
                minimum_secure_version = 2
            });
            // Runs before page scripts in each new document, but defines JalvoTecDesktop only in
            // the top frame on the site's origin, frozen and non-writable so page code cannot
            // change it.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "if(window===window.top&&location.origin==='https://jalvotec.fr'){Object.defineProperty(window,'JalvoTecDesktop',{value:Object.freeze(" + identity + "),writable:false});}");
            var bridge = new CredentialBridge(core, credentials);
            core.WebMessageReceived += bridge.Receive;
            core.NavigationStarting += OnNavigationStarting;
            // Subframe loads of the test area are canceled silently; frame navigations do not
            // touch the timer, status or canceledNavigations.
            core.FrameNavigationStarting += (_, args) =>
            {
                if (DesktopSecurity.IsTestArea(args.Uri)) args.Cancel = true;
            };
            core.NavigationCompleted += (_, args) =>
            {
                // Remove both tests and clears the entry, so each canceled ID is skipped exactly
                // once and the set does not keep growing.
                if (canceledNavigations.Remove(args.NavigationId))
                    return;
                navigationTimer.Stop();
                if (args.IsSuccess)
                {
                    // Only pages IsPublicPage accepts are remembered, for the test-area decision
                    // in OnNavigationStarting.
                    if (DesktopSecurity.IsPublicPage(core.Source)) currentPage = core.Source;
                    SetStatus("Prêt");
                }
                else
                {
                    settings.Log("navigation-failed");
                    SetStatus("Impossible d’ouvrir JalvoTec. Vérifiez votre connexion puis réessayez.", true);
                }
            };
            core.NewWindowRequested += OnNewWindowRequested;
            core.ContextMenuRequested += (_, args) =>
            {
                // Walking backwards keeps RemoveAt from shifting items still to be visited; back
                // and forward go, in line with swipe navigation being off.
                for (var index = args.MenuItems.Count - 1; index >= 0; index--)
                {
                    var name = args.MenuItems[index].Name;
                    if (name is "back" or "forward") args.MenuItems.RemoveAt(index);
                }
            };
            // Shows the retry button; since loaded is already true, retry reloads rather than
            // reinitializing.
            core.ProcessFailed += (_, _) =>
            {
                settings.Log("webview-process-failed");
                SetStatus("L’affichage a été interrompu. Réessayez ou fermez puis rouvrez JalvoTec.", true);
            };
            core.DownloadStarting += (_, _) =>
            {
                settings.Log("download-started");
            };
            // Set before navigating so the menu and retry actions treat the core as ready from
            // here on.
            loaded = true;
            core.Navigate(startUrl);
            settings.Log("application-started");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            SetStatus("Le composant Microsoft Edge WebView2 est nécessaire. Installez-le puis réessayez.", true);
            var download = new ToolStripButton("Installer WebView2");
            download.Click += (_, _) => DesktopSettings.OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            // The install button is added only once across repeated retries, by looking for an
            // existing button with the same text.
            if (!status.Items.OfType<ToolStripButton>().Any(item => item.Text == download.Text)) status.Items.Add(download);
        }
        catch (Exception)
        {
            settings.Log("initialization-failed");
            SetStatus("L’application n’a pas pu démarrer. Réessayez ou rouvrez JalvoTec.", true);
        }
        finally
        {
            // Cleared on every path, including the early return after disposal, so a later retry
            // can run.
            initializing = false;
        }
    }

    /// <summary>
    /// Top-level navigations take one of three paths. Test-area URIs are canceled and may send the
    /// view back to HomeUrl. Other non-public URIs are canceled and, if the user started them,
    /// opened externally. Everything else starts the 45-second timer. Each canceled ID is recorded
    /// so the NavigationCompleted handler ignores it.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        if (DesktopSecurity.IsTestArea(args.Uri))
        {
            args.Cancel = true;
            canceledNavigations.Add(args.NavigationId);
            navigationTimer.Stop();
            SetStatus("Cette application utilise uniquement l’espace principal de JalvoTec.");
            // The home navigation is queued with BeginInvoke, so it runs after this handler
            // returns, and is skipped if the window is disposed by then.
            if (DesktopSecurity.ShouldReturnToProduction(args.Uri, currentPage))
                BeginInvoke(() =>
                {
                    if (!IsDisposed) browser.CoreWebView2.Navigate(settings.HomeUrl);
                });
            return;
        }
        if (!DesktopSecurity.IsPublicPage(args.Uri))
        {
            args.Cancel = true;
            canceledNavigations.Add(args.NavigationId);
            navigationTimer.Stop();
            // Only user-initiated links go to the external browser; script-driven navigations
            // elsewhere are just dropped.
            if (args.IsUserInitiated)
                DesktopSettings.OpenExternal(args.Uri);
            return;
        }
        SetStatus("Chargement…");
        navigationTimer.Start();
    }

    /// <summary>
    /// Handled is set first so WebView2 never opens its own window, whichever branch returns.
    /// Allowed targets are public pages and blob URLs under the site's origin; they open in a
    /// DocumentWindow owned by this form and sharing this environment.
    /// </summary>
    private async void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        args.Handled = true;
        if (DesktopSecurity.IsTestArea(args.Uri))
        {
            SetStatus("Cette application utilise uniquement l’espace principal de JalvoTec.");
            return;
        }
        if (!DesktopSecurity.IsPublicPage(args.Uri) &&
            !args.Uri.StartsWith("blob:https://jalvotec.fr/", StringComparison.Ordinal))
        {
            if (args.IsUserInitiated)
                DesktopSettings.OpenExternal(args.Uri);
            return;
        }
        // The deferral holds the request open while the popup's core initializes; disposing it in
        // finally completes the request whether NewWindow was set or not.
        var deferral = args.GetDeferral();
        try
        {
            DocumentWindow? popup = null;
            try
            {
                popup = new DocumentWindow(environment!, settings);
                popup.Show(this);
                args.NewWindow = await popup.InitializeAsync();
            }
            catch (Exception)
            {
                // On failure the partly built popup is closed and NewWindow stays unset, so
                // nothing opens.
                popup?.Close();
                SetStatus("Impossible d’ouvrir cette fenêtre. Réessayez.");
            }
        }
        finally
        {
            deferral?.Dispose();
        }
    }

    /// <summary>
    /// Guards against reentry, checks that the page is idle, and asks the user with Cancel as the
    /// default button. It checks again after the dialog, since the page may have changed while it
    /// was open, and only then calls updates.Restart.
    /// </summary>
    private async Task RestartForUpdateAsync()
    {
        if (restartRequested || IsDisposed || Disposing)
            return;
        restartRequested = true;
        updateBanner.SetChecking(true);
        try
        {
            if (!await CanRestartAsync() || IsDisposed || Disposing)
                return;
            var choice = MessageBox.Show(
                this,
                "La mise à jour est prête.\n\nVoulez-vous relancer JalvoTec maintenant ?",
                "Mettre à jour JalvoTec",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button2);
            var restart = choice == DialogResult.OK && !IsDisposed && !Disposing;
            if (restart)
                restart = await CanRestartAsync();
            if (restart && !IsDisposed && !Disposing)
                updates.Restart();
        }
        finally
        {
            // Reset in finally so a declined or blocked restart can be tried again from the
            // banner; the banner is left alone once the form is going away.
            restartRequested = false;
            if (!IsDisposed && !Disposing)
                updateBanner.SetChecking(false);
        }
    }

    /// <summary>
    /// Returns false while any owned window is visible and true before the page has loaded.
    /// Otherwise it returns the page script's verdict within 3 seconds; a timeout or script error
    /// counts as false.
    /// </summary>
    private async Task<bool> CanRestartAsync()
    {
        if (IsDisposed || Disposing)
            return false;
        if (OwnedForms.Any(window => !window.IsDisposed && window.Visible))
        {
            SetStatus("Fermez la fenêtre du document avant de relancer JalvoTec.");
            return false;
        }
        if (!loaded)
            return true;
        try
        {
            // The page must be fully loaded with no busy markers or locked email send. If it
            // exposes JalvoTecPwaSafety.canReload, that answer wins. Otherwise only the login page
            // qualifies, with no pending mutations, no focused editor and no visible text field
            // holding a value.
            const string script = """
                (() => {
                    if (location.origin !== 'https://jalvotec.fr' || document.readyState !== 'complete') return false;
                    if (document.querySelector('[aria-busy="true"], form[data-busy="1"]')
                        || window.JalvoTecEmailSendProgress?.isLocked?.()) return false;
                    if (typeof window.JalvoTecPwaSafety?.canReload === 'function')
                        return window.JalvoTecPwaSafety.canReload() === true;
                    if (location.pathname !== '/login.html') return false;
                    if (window.JalvoTecMutationCache?.pendingCount
                        || (typeof API !== 'undefined' && API.pendingMutations > 0)) return false;
                    if (document.activeElement?.matches('input, textarea, select, [contenteditable="true"]')) return false;
                    return !Array.from(document.querySelectorAll('input, textarea, select')).some(field =>
                        field.getClientRects().length > 0 && !['checkbox', 'radio', 'hidden', 'submit', 'button'].includes(field.type)
                        && String(field.value || '').length > 0);
                })()
                """;
            var result = await browser.CoreWebView2.ExecuteScriptAsync(script).WaitAsync(TimeSpan.FromSeconds(3));
            // ExecuteScriptAsync returns JSON, so a boolean true arrives as the string "true";
            // false, null or any other value blocks the restart.
            if (result == "true")
                return true;
            SetStatus("Enregistrez et fermez le formulaire, puis terminez l’action en cours avant de relancer JalvoTec.");
        }
        catch (Exception)
        {
            SetStatus("Fermez puis rouvrez JalvoTec pour appliquer la mise à jour.");
        }
        return false;
    }

    /// <summary>
    /// canRetry shows the shared retry button, and every status set without it hides the button
    /// again.
    /// </summary>
    private void SetStatus(string message, bool canRetry = false)
    {
        if (IsDisposed)
            return;
        statusText.Text = message;
        retry.Visible = canRetry;
    }

    /// <summary>
    /// Queues the action on the UI thread without waiting; disposal is checked both before queuing
    /// and when the action runs, since the form can close in between.
    /// </summary>
    private void PostToUi(Action action)
    {
        if (IsDisposed || Disposing || !IsHandleCreated)
            return;
        try
        {
            BeginInvoke(() =>
            {
                if (!IsDisposed && !Disposing)
                    action();
            });
        }
        catch (InvalidOperationException)
        {
            // The window can close between the caller's guard and BeginInvoke.
        }
    }
}
