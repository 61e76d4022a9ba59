using Egw3cxApp.Config;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Egw3cxApp.Tests;

public class StartTests
{
    private static string SettingsFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Egw3cxApp", "settings.json");

    [Fact]
    public void FirstStartOpensTheSettingsDialogAndCancelWritesNothing()
    {
        using var stands = new StandIns();
        using var app = new RunningApp(AppSettings.Load());

        var dialog = StandIns.OpenForm<SettingsForm>();
        dialog.Invoke(() => dialog.CancelButton!.PerformClick());

        StandIns.WaitFor(() => dialog.Visible ? null : dialog);
        Assert.False(File.Exists(SettingsFile));
    }

    [Fact]
    public void ConfiguredStartConnectsClosingHidesAndEsciEnds()
    {
        using var stands = new StandIns();
        using var app = new RunningApp(stands.Settings());

        StandIns.WaitFor(() => app.TrayText(0) == "Stato: Connesso a 3CX" ? app : null);
        app.Form.Invoke(() => app.Form.Close());
        Thread.Sleep(500);
        Assert.False(app.Ended);

        app.ClickTray("Esci");
        StandIns.WaitFor(() => app.Ended ? app : null);
    }

    [Fact]
    public void SaveWritesSettingsWithTheIntervalInRangeAndTheRunValue()
    {
        using var stands = new StandIns();
        var settings = stands.Settings();
        settings.SyncIntervalMinutes = 2000;
        settings.StartWithWindows = true;
        using var run = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
        using var app = new RunningApp(settings);

        app.ClickTray("Impostazioni...");
        var dialog = StandIns.OpenForm<SettingsForm>();
        dialog.Invoke(() => dialog.AcceptButton!.PerformClick());

        StandIns.WaitFor(() => File.Exists(SettingsFile) ? SettingsFile : null);
        Assert.Equal(1440, (int)JObject.Parse(File.ReadAllText(SettingsFile))["SyncIntervalMinutes"]!);
        Assert.EndsWith("\" --minimized", (string)run.GetValue("Egw3cxApp")!);
    }

    [Fact]
    public void IsConfiguredNeedsEveryConnectionField()
    {
        using var stands = new StandIns();
        Assert.True(stands.Settings().IsConfigured);
        var settings = stands.Settings();
        settings.ThreeCxExtension = " ";
        Assert.False(settings.IsConfigured);
    }

    [Fact]
    public void CorruptSettingsFileGivesDefaults()
    {
        using var stands = new StandIns();
        File.WriteAllText(SettingsFile, "{ non è json");

        var settings = AppSettings.Load();

        Assert.False(settings.IsConfigured);
        Assert.Equal(15, settings.SyncIntervalMinutes);
    }
}
