namespace JalvoTec;

/// <summary>
/// Newer SDKs generate this class for Windows Forms; net48 does not, so Program.Main finds it here.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
