/*
 * Runs MainForm end to end for an incoming call. Each test seeds contacts into EGroupware, 3CX or
 * neither, starts the program with RunningApp, and places a ringing call to the configured
 * extension. It may then act on the form that appears, waits for a visible sign of completion, and
 * reads both address books. Outcomes are checked through the URLs logged as opened, the balloons
 * found among the open forms, and the two contact lists.
 */
using Egw3cxApp.Config;
using Egw3cxApp.Models;
using Egw3cxApp.Services;

namespace Egw3cxApp.Tests;

/// <summary>
/// The four outcomes of an incoming call, through MainForm with its services started by Load.
/// </summary>
public class IncomingCallTests
{
    /// <summary>
    /// The business number "+39 02 1111" must match the caller number "+39021111", which is written
    /// without spaces.
    /// </summary>
    private static readonly Contact Rossi = new() { FirstName = "Mario", LastName = "Rossi", Company = "Rossi Srl", PhoneBusiness = "+39 02 1111" };

    /// <summary>
    /// Puts the contacts in the stand-ins, runs the program, places the call, answers what the
    /// program shows, waits for done and gives both address books afterwards.
    /// </summary>
    private static async Task<(List<Contact> egw, List<Contact> threeCx)> AfterCall(StandIns stands, AppSettings settings,
        string caller, Contact? inEgw, Contact? inThreeCx, Func<bool> done, Action? answer = null)
    {
        // These clients outlive the app so that both address books can be listed after it has
        // ended.
        using var egw = new EgwApiClient(settings);
        using var threeCx = new ThreeCxApiClient(settings);
        if (inEgw != null) await egw.CreateContactAsync(inEgw);
        if (inThreeCx != null) await threeCx.CreateContactAsync(inThreeCx);

        // Disposing the app closes any modal dialogs and clicks Esci before the address books are
        // read.
        using (var app = new RunningApp(settings))
        {
            // The call is placed only after the tray status reports the 3CX connection.
            StandIns.WaitUntil(() => app.TrayText(0) == "Stato: Connesso a 3CX");
            // The called party starts with the extension number, followed by a name.
            stands.ThreeCx.PlaceCall(caller, StandIns.Extension + " Mario Bianchi", "Ringing");
            // The answer runs on the test thread while the forms live on the UI thread, so it
            // works through Invoke or real mouse clicks.
            answer?.Invoke();
            StandIns.WaitUntil(done);
        }
        return (await egw.GetAllContactsAsync(), await threeCx.GetAllContactsAsync());
    }

    [Fact]
    public async Task CallerInBothOpensTheEgwPageAndImportsNothing()
    {
        using var stands = new StandIns();
        var settings = stands.Settings();

        var (egw, threeCx) = await AfterCall(stands, settings, "Rossi (+39021111)", Rossi, Rossi, () => StandIns.OpenedUrls().Length > 0);

        // 3CX still holds only the seeded contact, so nothing was imported.
        Assert.Single(threeCx);
        Assert.Equal(settings.GetEgwContactUrl(Assert.Single(egw).Id), Assert.Single(StandIns.OpenedUrls()));
    }

    [Fact]
    public async Task CallerOnlyInEgwIsImportedIn3cx()
    {
        using var stands = new StandIns();
        var settings = stands.Settings();

        var (egw, threeCx) = await AfterCall(stands, settings, "Rossi (+39021111)", Rossi, null, () => StandIns.OpenedUrls().Length > 0);

        // The imported 3CX contact shows first and last name joined as FullName.
        Assert.Equal("Mario Rossi", Assert.Single(threeCx).FullName);
        Assert.Equal(settings.GetEgwContactUrl(Assert.Single(egw).Id), Assert.Single(StandIns.OpenedUrls()));
    }

    [Fact]
    public async Task CallerOnlyIn3cxIsImportedInEgwAndItsNewPageOpened()
    {
        using var stands = new StandIns();
        var settings = stands.Settings();

        var (egw, threeCx) = await AfterCall(stands, settings, "Rossi (+39021111)", null, Rossi, () => StandIns.OpenedUrls().Length > 0);

        Assert.Single(threeCx);
        var imported = Assert.Single(egw);
        Assert.Equal(("Mario Rossi", "Rossi Srl"), (imported.FullName, imported.Company));
        Assert.Equal(settings.GetEgwContactUrl(imported.Id), Assert.Single(StandIns.OpenedUrls()));
    }

    [Fact]
    public async Task UnknownCallerGetsTheFormWhoseSaveCreatesTheContactInBoth()
    {
        using var stands = new StandIns();
        var settings = stands.Settings();

        // The caller text has the form "name (number)". The test is done once the balloon
        // confirming the save in both systems is showing.
        var (egw, threeCx) = await AfterCall(stands, settings, "Anna Maria Neri (+39024444)", null, null,
            () => Balloon("Anna Maria Neri salvato in EGW e 3CX") != null, () =>
            {
                var form = StandIns.OpenForm<NewContactForm>();
                // While the form is open, a balloon shows the number and, on the next line, the
                // name.
                Assert.NotNull(Balloon("+39024444\nAnna Maria Neri"));
                StandIns.Click((Button)form.AcceptButton!);
            });

        var created = Assert.Single(egw);
        // "Anna Maria Neri" is split at its first space: "Anna" becomes the first name and "Maria
        // Neri" the last name. The number goes into PhoneBusiness.
        Assert.Equal(("Anna", "Maria Neri", "+39024444"), (created.FirstName, created.LastName, created.PhoneBusiness));
        Assert.Equal("Anna Maria Neri", Assert.Single(threeCx).FullName);
        Assert.Equal(settings.GetEgwContactUrl(created.Id), Assert.Single(StandIns.OpenedUrls()));
    }

    [Fact]
    public async Task SaveRefusedByEgwIsReportedAsNotSavedThere()
    {
        using var stands = new StandIns();
        var settings = stands.Settings();

        // The done check is trivially true because the answer itself waits for the failure
        // balloon.
        var (_, threeCx) = await AfterCall(stands, settings, "Anna Maria Neri (+39024444)", null, null, () => true, () =>
        {
            var form = StandIns.OpenForm<NewContactForm>();
            // The server now requires another password, so the program's settings no longer
            // authenticate and EGroupware refuses the save.
            stands.RestartEgw("cambiata");
            form.Invoke(() => form.AcceptButton!.PerformClick());
            StandIns.WaitUntil(() => Balloon("Anna Maria Neri non salvato in EGW") != null);
            // The original password is restored so that AfterCall can still list the EGroupware
            // contacts.
            stands.RestartEgw(StandIns.Password);
        });

        // The refusal in EGroupware does not stop the contact from being saved in 3CX. No page
        // opens because there is no EGroupware id.
        Assert.Single(threeCx);
        Assert.Empty(StandIns.OpenedUrls());
    }

    /// <summary>A balloon showing this text (Mono shows each balloon as a form).</summary>
    private static Form? Balloon(string text) =>
        Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == text);

    [Fact]
    public async Task FormWithoutANameStaysOpenAndAnnullaCreatesNothing()
    {
        using var stands = new StandIns();
        var settings = stands.Settings();
        // With notifications off, no balloon should appear, which the check on the number balloon
        // below relies on.
        settings.ShowNotification = false;

        NewContactForm? form = null;
        // The caller has no name. The test ends when the form is hidden.
        var (egw, threeCx) = await AfterCall(stands, settings, "(+39025555)", null, null, () => !form!.Visible, () =>
        {
            form = StandIns.OpenForm<NewContactForm>();
            // BeginInvoke is used because the click raises a modal warning, and a blocking Invoke
            // would wait until that warning is dismissed.
            form.BeginInvoke(() => form.AcceptButton!.PerformClick());
            var warning = StandIns.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "Dati mancanti"));
            StandIns.Click(warning.Controls.OfType<Button>().Single());
            StandIns.WaitUntil(() => !warning.Visible);
            // The pause gives the form time to close if it wrongly would.
            Thread.Sleep(500);
            Assert.True(form.Visible);
            Assert.Null(Balloon("+39025555"));

            // Cancel closes the form, and the checks below show that nothing was created.
            form.Invoke(() => form.CancelButton!.PerformClick());
        });

        Assert.Empty(egw);
        Assert.Empty(threeCx);
        Assert.Empty(StandIns.OpenedUrls());
    }
}
