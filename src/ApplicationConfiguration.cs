namespace Egw3cxApp;

/// <summary>
/// Impostazioni di avvio di Windows Forms, chiamate da Program.Main prima di creare finestre.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
