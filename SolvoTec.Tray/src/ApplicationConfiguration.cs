namespace SolvoTec.Tray;

/// <summary>What the WinForms template generates on newer targets; on net48 nothing does, so it is written here.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
