/*
 * Entry point. It sets up a daily rolling file log and exits at once if another instance holds the
 * named mutex. It then loads the settings and runs MainForm's message loop until exit. An
 * exception that escapes the loop is logged as fatal and shown together with the log folder, and
 * the log is flushed when the try block ends.
 */
using Egw3cxApp.Config;
using Serilog;

namespace Egw3cxApp;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Logging
        var logDir = AppSettings.GetLogDir();
        // The file sink writes under this folder, so it must exist first.
        Directory.CreateDirectory(logDir);

        // Each day's date is added to the file name, and only the newest 30 files are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(logDir, "egw3cx-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30,
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss}] [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        Log.Information("=== EGW-3CX Bridge avviato ===");

        // Single instance check
        using var mutex = new Mutex(true, "Egw3cxApp_SingleInstance", out var createdNew);
        // createdNew is false when another process already owns the mutex; the using statement
        // keeps this one owned until Main returns.
        if (!createdNew)
        {
            MessageBox.Show("EGW-3CX Bridge è già in esecuzione.\nControlla l'area notifiche.",
                "EGW-3CX Bridge", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            ApplicationConfiguration.Initialize();
            var settings = AppSettings.Load();
            Application.Run(new MainForm(settings));
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Errore fatale non gestito");
            MessageBox.Show($"Errore fatale: {ex.Message}\n\nControllare i log in:\n{logDir}",
                "EGW-3CX Bridge - Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Log.Information("=== EGW-3CX Bridge chiuso ===");
            Log.CloseAndFlush();
        }
    }
}
