using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// The windows share one process-wide data folder setting and Mono's Windows Forms driver.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvoTec.Tests;

/// <summary>
/// A shown MainWindow on its own UI thread, as Program.Main runs it, with its data folder in a
/// fresh temporary folder (Mono's local application data follows XDG_DATA_HOME).
/// </summary>
internal sealed class Shell : IDisposable
{
    internal Shell(string? inquiryUrl = null, bool waitReady = true)
    {
        Settings = NewSettings();
        Window = new MainWindow(Settings, inquiryUrl, firstInstance: false);
        Window.Show();
        if (waitReady) Until(() => Status == "Prêt");
    }

    internal DesktopSettings Settings { get; }
    internal MainWindow Window { get; }
    internal CoreWebView2 Core => Window.Controls.OfType<WebView2>().Single().CoreWebView2!;
    internal string Status => Window.Controls.OfType<StatusStrip>().Single().Items[0].Text;
    internal bool RetryOffered => Window.Controls.OfType<StatusStrip>().Single().Items[1].Available;

    internal void Click(string menuItem) =>
        Window.MainMenuStrip.Items.OfType<ToolStripMenuItem>()
            .SelectMany(menu => menu.DropDownItems.OfType<ToolStripItem>())
            .Single(item => item.Text == menuItem).PerformClick();

    public void Dispose() => Window.Close();

    internal static DesktopSettings NewSettings()
    {
        var folder = Path.Combine(Path.GetTempPath(), "jalvotec-tests", Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        var settings = new DesktopSettings();
        Assert.StartsWith(folder, settings.DataDirectory);
        return settings;
    }

    /// <summary>Pumps the UI thread until the condition holds, for at most ten seconds.</summary>
    internal static void Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Runs a test body on the one UI thread of the test process: Mono's Windows Forms
    /// synchronization context posts to the thread that first created it.
    /// </summary>
    internal static void OnUiThread(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try { body(); }
            catch (Exception exception) { failure = exception; }
            finally { done.Set(); }
        });
        done.Wait();
        if (failure is not null) throw new Xunit.Sdk.XunitException(failure.ToString());
    }

    private static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = StartUiThread();

    private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // As Program.Main starts: the Velopack hook first, then Windows Forms. Velopack's own
            // log goes to the local data folder too, so that moves out of the user's first.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "jalvotec-tests"));
            Velopack.VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }
}
