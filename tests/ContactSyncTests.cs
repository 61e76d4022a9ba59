using Egw3cxApp.Models;
using Egw3cxApp.Services;
using Newtonsoft.Json.Linq;

namespace Egw3cxApp.Tests;

public class ContactSyncTests
{
    private static string StateFile => StandIns.DataFile("sync_state.json");

    /// <summary>
    /// Anna Neri is on both sides, with 0039 02 222 and +39 02 222. The tests expect these to count
    /// as one contact, since each side ends with three contacts, not four.
    /// </summary>
    private static async Task Seed(EgwApiClient egw, ThreeCxApiClient threeCx)
    {
        await egw.CreateContactAsync(new Contact { FirstName = "Solo", LastName = "Egw", PhoneBusiness = "02 111" });
        await egw.CreateContactAsync(new Contact { FirstName = "Anna", LastName = "Neri", PhoneBusiness = "0039 02 222", Company = "Neri Srl" });
        await threeCx.CreateContactAsync(new Contact { FirstName = "Anna", LastName = "Neri", PhoneBusiness = "+39 02 222" });
        await threeCx.CreateContactAsync(new Contact { FirstName = "Solo", LastName = "Tcx", PhoneMobile = "333 444" });
    }

    [Fact]
    public async Task SincronizzaOraSyncsBothWaysAndResettaClearsTheState()
    {
        using var stands = new StandIns();
        var settings = stands.Settings();
        using var egw = new EgwApiClient(settings);
        using var threeCx = new ThreeCxApiClient(settings);
        await Seed(egw, threeCx);
        using var app = new RunningApp(settings);

        app.ClickTray("Sincronizza ora");
        StandIns.WaitUntil(() => app.TrayText(1).StartsWith("Sync: 1 creati"));

        // Toward 3CX one contact is created, Solo Egw, and one updated; toward EGroupware one is
        // created, Solo Tcx.
        Assert.Equal("Sync: 1 creati, 1 aggiornati, 0 saltati | 1 creati, 0 aggiornati, 0 saltati", app.TrayText(1));
        Assert.Equal(3, JObject.Parse(File.ReadAllText(StateFile))["IdMap"]!.Count());
        Assert.Equal(3, (await egw.GetAllContactsAsync()).Count);
        Assert.Equal(new[] { "Anna Neri", "Solo Egw", "Solo Tcx" }, (await threeCx.GetAllContactsAsync()).Select(c => c.FullName).OrderBy(n => n));

        app.ClickTray("Resetta stato sync");
        StandIns.WaitUntil(() => !JObject.Parse(File.ReadAllText(StateFile))["IdMap"]!.Any());
    }

    [Fact]
    public async Task LaterRunsAndARunAfterResetUpdateWithoutDuplicates()
    {
        using var stands = new StandIns();
        var settings = stands.Settings();
        using var egw = new EgwApiClient(settings);
        using var threeCx = new ThreeCxApiClient(settings);
        await Seed(egw, threeCx);
        using var sync = new ContactSyncService(egw, threeCx, settings);
        await sync.RunSyncAsync();

        // Later runs, and a run after ResetState clears the map, must find all three pairs again:
        // three updates toward 3CX, nothing created either way, no errors, and still three entries
        // in the map.
        var second = await sync.RunSyncAsync();
        sync.ResetState();
        var afterReset = await sync.RunSyncAsync();

        foreach (var report in new[] { second, afterReset })
        {
            Assert.Equal((0, 3, 0, 0), (report.EgwTo3cx.Created, report.EgwTo3cx.Updated, report.ThreeCxToEgw.Created, report.ThreeCxToEgw.Updated));
            Assert.Empty(report.Errors);
        }
        Assert.Equal(3, (await egw.GetAllContactsAsync()).Count);
        Assert.Equal(3, (await threeCx.GetAllContactsAsync()).Count);
        Assert.Equal(3, JObject.Parse(File.ReadAllText(StateFile))["IdMap"]!.Count());
    }

    [Fact]
    public async Task UnreachableSideEndsTheRunWithTheErrorAndDoesNotBlockTheNext()
    {
        using var stands = new StandIns();
        var settings = stands.Settings();
        // EGroupware is pointed at port 1 on 127.0.0.1. Both runs must end with a single error
        // starting with "Errore fatale", and IsSyncing must be false afterwards, so a failed run
        // leaves the service free for the next one.
        settings.EgwUrl = "http://127.0.0.1:1/egroupware";
        using var egw = new EgwApiClient(settings);
        using var threeCx = new ThreeCxApiClient(settings);
        using var sync = new ContactSyncService(egw, threeCx, settings);

        var first = await sync.RunSyncAsync();
        var next = await sync.RunSyncAsync();

        Assert.StartsWith("Errore fatale", Assert.Single(first.Errors));
        Assert.StartsWith("Errore fatale", Assert.Single(next.Errors));
        Assert.False(sync.IsSyncing);
    }
}
