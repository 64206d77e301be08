namespace FennoRio.TcpTweaker;

/// <summary>
/// The start-up configuration the Windows Forms project template generates; on .NET Framework it
/// enables visual styles and GDI+ independent text rendering defaults.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
