/*
 * Starts the app. A per-session named mutex decides whether this is the first instance, and only
 * that instance lets Velopack apply pending updates at startup and registers the jalvotec protocol
 * for the current user. A second instance exits with a message unless it got exactly one argument
 * for which DesktopSecurity.InquiryDestination returns a destination; it then opens its own window
 * there.
 */
using Microsoft.Win32;
using Velopack;

namespace JalvoTec;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The using declaration keeps the mutex held until Main returns, which is what marks this
        // instance as first.
        using var singleInstance = new Mutex(true, "Local\\JalvoTec-Desktop", out var firstInstance);
        VelopackApp.Build().SetAutoApplyOnStartup(firstInstance).Run();
        ApplicationConfiguration.Initialize();
        var settings = new DesktopSettings();
        var inquiryUrl = args.Length == 1 ? DesktopSecurity.InquiryDestination(args[0]) : null;
        if (firstInstance)
            RegisterInquiryProtocol();
        if (!firstInstance && inquiryUrl is null)
        {
            MessageBox.Show(
                "JalvoTec est déjà ouvert. Retrouvez sa fenêtre dans la barre des tâches.",
                "JalvoTec");
            return;
        }
        using var form = new MainWindow(settings, inquiryUrl, firstInstance);
        Application.Run(form);
    }

    private static void RegisterInquiryProtocol()
    {
        try
        {
            using var protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\jalvotec");
            protocol.SetValue(string.Empty, "URL:JalvoTec");
            protocol.SetValue("URL Protocol", string.Empty);
            using var command = protocol.CreateSubKey(@"shell\open\command");
            command.SetValue(string.Empty, $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
        catch (System.Security.SecurityException) { }
    }
}
