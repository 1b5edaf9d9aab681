namespace JalvoTec;

/// <summary>
/// Newer SDKs generate this class for Windows Forms; net48 does not, so Program.Main finds it here.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
