using System.Diagnostics;

namespace JalvoTec;

/// <summary>
/// Réglages de l’application et journal de diagnostic local ; créé une seule fois par Program.Main.
/// </summary>
internal sealed class DesktopSettings
{
    private readonly object logLock = new();

    /// <summary>
    /// The build's version in three parts, shown in "À propos", the user agent and the identity object.
    /// </summary>
    internal static string Version { get; } = typeof(DesktopSettings).Assembly.GetName().Version.ToString(3);

    internal string HomeUrl => "https://jalvotec.fr/";

    /// <summary>
    /// %LOCALAPPDATA%\JalvoTec on Windows; Mono maps the same folder to its XDG data folder.
    /// </summary>
    internal string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalvoTec");

    internal string ProfileDirectory => Path.Combine(DataDirectory, "WebView2");

    /// <summary>
    /// Only event names are written, never personal data. Update checks log from other threads,
    /// so writes are serialised, and a failing log never breaks the job that logs.
    /// </summary>
    internal void Log(string eventName)
    {
        lock (logLock)
        {
            try
            {
                Directory.CreateDirectory(DataDirectory);
                File.AppendAllText(
                    Path.Combine(DataDirectory, "diagnostic.log"),
                    $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} {eventName}{Environment.NewLine}");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Hands a web or mail address to the default handler. Its callers are WebView2 events and a
    /// button, so a handler that can't start is not an error for them.
    /// </summary>
    internal static void OpenExternal(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var address)
            || address.Scheme is not ("http" or "https" or "mailto"))
            return;
        try
        {
            Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception) { }
    }
}
