/*
 * Tests how the program starts and how its settings behave. Covered cases are: a first run with no
 * settings file, closing to the tray versus Esci, a failing start, and saving with interval
 * clamping and the Run registry value. The remaining tests cover the connection-test colours,
 * IsConfigured, and the fallback for a corrupt file. Each test begins with a fresh StandIns, which
 * deletes settings.json first.
 */
using System.Drawing;
using Egw3cxApp.Config;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Egw3cxApp.Tests;

public class StartTests
{
    private static string SettingsFile => StandIns.DataFile("settings.json");

    [Fact]
    public void FirstStartOpensTheSettingsDialogAndCancelWritesNothing()
    {
        using var stands = new StandIns();
        // No settings file exists, so Load gives unconfigured settings and the settings dialog
        // opens at start.
        using var app = new RunningApp(AppSettings.Load());

        var dialog = StandIns.OpenForm<SettingsForm>();
        dialog.Invoke(() => dialog.CancelButton!.PerformClick());

        StandIns.WaitUntil(() => !dialog.Visible);
        Assert.False(File.Exists(SettingsFile));
    }

    [Fact]
    public void ConfiguredStartConnectsClosingHidesAndEsciEnds()
    {
        using var stands = new StandIns();
        using var app = new RunningApp(stands.Settings());

        StandIns.WaitUntil(() => app.TrayText(0) == "Stato: Connesso a 3CX");
        // Closing the main form only hides it. Half a second later the program is still running,
        // and only Esci ends it.
        app.Form.Invoke(() => app.Form.Close());
        Thread.Sleep(500);
        Assert.False(app.Ended);

        app.ClickTray("Esci");
        StandIns.WaitUntil(() => app.Ended);
    }

    [Fact]
    public void StartFailingWithALongMessageShowsItAndKeepsRunning()
    {
        using var stands = new StandIns();
        var settings = stands.Settings();
        settings.SyncEnabled = true;
        settings.SyncIntervalMinutes = 100000; // beyond the sync timer's range
        // The test then only needs the error prefix in the tray tooltip and a program that is
        // still running.
        settings.ThreeCxUrl = "http://127.0.0.1:1"; // no connection to report over the error
        using var app = new RunningApp(settings);

        StandIns.WaitUntil(() => app.TrayTip.StartsWith("EGW-3CX Bridge - Errore: "));
        Assert.False(app.Ended);
    }

    [Fact]
    public void SaveWritesSettingsWithTheIntervalInRangeAndTheRunValue()
    {
        using var stands = new StandIns();
        var settings = stands.Settings();
        // 2000 exceeds the upper bound and must be saved as 1440.
        settings.SyncIntervalMinutes = 2000;
        settings.StartWithWindows = true;
        const string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        // The Run key is created first so that OpenSubKey below finds it.
        Registry.CurrentUser.CreateSubKey(runKey).Dispose();
        using var app = new RunningApp(settings);

        app.ClickTray("Impostazioni...");
        var dialog = StandIns.OpenForm<SettingsForm>();
        dialog.Invoke(() => dialog.AcceptButton!.PerformClick());

        StandIns.WaitUntil(() => File.Exists(SettingsFile));
        Assert.Equal(1440, (int)JObject.Parse(File.ReadAllText(SettingsFile))["SyncIntervalMinutes"]!);
        using var run = Registry.CurrentUser.OpenSubKey(runKey)!;
        // The value must end with the quoted program path followed by --minimized.
        Assert.EndsWith("\" --minimized", (string)run.GetValue("Egw3cxApp")!);
    }

    [Fact]
    public void TestConnectionIsGreenOnlyWithTheRightPasswordAndAReachableServer()
    {
        using var stands = new StandIns();
        var unreachable = stands.Settings();
        unreachable.EgwUrl = "http://127.0.0.1:1/egroupware";
        unreachable.ThreeCxUrl = "http://127.0.0.1:1";

        // Each button is tried with right credentials, a wrong password and an unreachable port,
        // and only the first may turn green.
        foreach (var button in new[] { "Testa Connessione EGW", "Testa Connessione 3CX" })
        {
            Assert.Equal(Color.Green, TestConnection(stands.Settings(), button));
            Assert.Equal(Color.Red, TestConnection(stands.Settings("sbagliata"), button));
            Assert.Equal(Color.Red, TestConnection(unreachable, button));
        }
    }

    /// <summary>Clicks a test button of the settings dialog and gives the colour of its answer.</summary>
    private static Color TestConnection(AppSettings settings, string button)
    {
        // The dialog runs modally on the UI thread, and the returned task completes when
        // ShowDialog returns.
        var shown = UiThread.Run(() =>
        {
            using var form = new SettingsForm(settings);
            form.ShowDialog();
        });
        var dialog = StandIns.OpenForm<SettingsForm>();
        // The buttons and labels sit in the dialog's first child control. The result label is the
        // last Label there.
        var controls = dialog.Controls[0].Controls.Cast<Control>().ToList();
        var status = controls.OfType<Label>().Last();
        dialog.Invoke(() => ((Button)controls.Single(c => c.Text == button)).PerformClick());

        // The label is neither green nor red until the test has answered.
        StandIns.WaitUntil(() => status.ForeColor == Color.Green || status.ForeColor == Color.Red);
        dialog.Invoke(() => dialog.Close());
        shown.Wait();
        return status.ForeColor;
    }

    [Fact]
    public void IsConfiguredNeedsEveryConnectionField()
    {
        using var stands = new StandIns();
        Assert.True(stands.Settings().IsConfigured);
        var settings = stands.Settings();
        // An extension of only whitespace counts as missing.
        settings.ThreeCxExtension = " ";
        Assert.False(settings.IsConfigured);
    }

    [Fact]
    public void CorruptSettingsFileGivesDefaults()
    {
        using var stands = new StandIns();
        // The text is not valid JSON, so Load must return defaults: unconfigured, with a 15-minute
        // interval.
        File.WriteAllText(SettingsFile, "{ non è json");

        var settings = AppSettings.Load();

        Assert.False(settings.IsConfigured);
        Assert.Equal(15, settings.SyncIntervalMinutes);
    }
}
