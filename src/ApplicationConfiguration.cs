namespace PelraRix;

/// <summary>
/// What .NET's Windows Forms generator emits for this project, written out for net48: visual
/// styles on, GDI+ compatible text rendering off.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
