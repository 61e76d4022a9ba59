/*
 * Holds the app's connection, sync and Windows-startup options and stores them as indented JSON in
 * a per-user folder under local application data. It also builds the phone-system and address-book
 * URLs from the configured base address. Load and Save both get their path from GetSettingsDir,
 * which creates the folder whenever it is asked for the path. IsConfigured reports whether every
 * credential field is filled in. ApplyStartWithWindows turns the StartWithWindows flag into a
 * registry Run entry. Save does not touch the registry, so ApplyStartWithWindows has to be called
 * after that flag changes.
 */
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Egw3cxApp.Config;

public class AppSettings
{
    // === EGROUPWARE ===
    public string EgwUrl { get; set; } = "";
    public string EgwUser { get; set; } = "";
    public string EgwPassword { get; set; } = "";

    // === 3CX ===
    public string ThreeCxUrl { get; set; } = "";
    public string ThreeCxUser { get; set; } = "";
    public string ThreeCxPassword { get; set; } = "";
    public string ThreeCxExtension { get; set; } = "";

    // === SYNC ===
    public int SyncIntervalMinutes { get; set; } = 15;
    public bool SyncEnabled { get; set; } = true;

    // === WINDOWS ===
    public bool StartWithWindows { get; set; } = true;
    public bool AutoOpenCrm { get; set; } = true;
    public bool ShowNotification { get; set; } = true;

    // === PERCORSI ===
    private static string GetSettingsDir()
    {
        // Directory.CreateDirectory does nothing when the folder already exists, so calling it on
        // every path lookup keeps a later write from failing on a missing directory.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Egw3cxApp");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string GetFilePath()
        => Path.Combine(GetSettingsDir(), "settings.json");

    public static string GetLogDir()
        => Path.Combine(GetSettingsDir(), "logs");

    /// <summary>
    /// Carica le impostazioni. Se non esistono, ritorna default vuoti.
    /// </summary>
    public static AppSettings Load()
    {
        var path = GetFilePath();
        // With no file, the defaults apply: empty credentials, a 15 minute interval and every flag
        // set to true.
        if (!File.Exists(path))
            return new AppSettings();

        try
        {
            var json = File.ReadAllText(path);
            // A file holding only "null" falls back to defaults here, and the catch does the same
            // for any read or JSON error. Properties missing from the JSON keep their initializer
            // values.
            return JsonConvert.DeserializeObject<AppSettings>(json) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        var path = GetFilePath();
        var json = JsonConvert.SerializeObject(this, Formatting.Indented);
        // Newtonsoft also writes get-only properties such as IsConfigured and EgwGroupDavUrl. They
        // have no setter, so Load ignores them when reading the file back.
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// All seven address and credential fields must hold non-whitespace text; the sync interval and
    /// the flags are not checked.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(EgwUrl)
        && !string.IsNullOrWhiteSpace(EgwUser)
        && !string.IsNullOrWhiteSpace(EgwPassword)
        && !string.IsNullOrWhiteSpace(ThreeCxUrl)
        && !string.IsNullOrWhiteSpace(ThreeCxUser)
        && !string.IsNullOrWhiteSpace(ThreeCxPassword)
        && !string.IsNullOrWhiteSpace(ThreeCxExtension);

    /// <summary>
    /// URL per accedere a EGW via WebDAV/CardDAV
    /// </summary>
    public string EgwGroupDavUrl => EgwUrl.TrimEnd('/') + "/groupdav.php";

    /// <summary>
    /// URL per aprire un contatto nella rubrica EGW
    /// </summary>
    public string GetEgwContactUrl(string contactId) =>
        EgwUrl.TrimEnd('/') + "/index.php?menuaction=addressbook.addressbook_ui.view&ajax=true&contact_id=" + contactId;

    /// <summary>
    /// URL per cercare contatto per numero telefono
    /// </summary>
    public string GetEgwCrmUrlByPhone(string phoneNumber) =>
        EgwUrl.TrimEnd('/') + "/index.php?menuaction=addressbook.addressbook_ui.view&search=" + 
        Uri.EscapeDataString("\"" + phoneNumber + "\"") + "&ajax=true";

    /// <summary>
    /// Aggiunge o rimuove l'avvio automatico con Windows
    /// </summary>
    public void ApplyStartWithWindows()
    {
        // A null key makes the method return without changing anything.
        using var key = Registry.CurrentUser.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true);
        if (key == null) return;

        // When ProcessPath is null, the fallback joins BaseDirectory and the file name without a
        // separator, which relies on BaseDirectory's trailing one.
        var exePath = Environment.ProcessPath
                      ?? AppContext.BaseDirectory + "Egw3cxApp.exe";

        // The path is quoted so spaces in it survive. Deleting tolerates a missing value, so
        // turning the option off twice is harmless.
        if (StartWithWindows)
            key.SetValue("Egw3cxApp", $"\"{exePath}\" --minimized");
        else
            key.DeleteValue("Egw3cxApp", throwOnMissingValue: false);
    }
}
