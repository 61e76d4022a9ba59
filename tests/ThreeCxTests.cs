/*
 * Tests ThreeCxApiClient and ThreeCxCallMonitor against the 3CX server that a fresh StandIns
 * starts. The client test creates, searches, updates and lists a contact. Unlike EGroupware's
 * list, a search here returns one contact or null. The monitor test places two ringing calls and
 * expects an event only for the call to the configured extension.
 */
using Egw3cxApp.Models;
using Egw3cxApp.Services;

namespace Egw3cxApp.Tests;

public class ThreeCxTests
{
    [Fact]
    public async Task CreatedContactIsFoundByPhoneUpdatedAndListed()
    {
        using var stands = new StandIns();
        using var client = new ThreeCxApiClient(stands.Settings());
        var contact = new Contact
        {
            FirstName = "Anna", LastName = "Neri", Company = "Neri Srl", Email = "anna@neri.it",
            PhoneBusiness = "02 123", PhoneMobile = "+39 333 1234567", PhoneHome = "06 999"
        };

        var id = await client.CreateContactAsync(contact);
        Assert.NotNull(id);
        // The stored mobile "+39 333 1234567" must be found when searched as "0039 333-1234567".
        Assert.Equal(id, (await client.SearchByPhoneAsync("0039 333-1234567"))?.Id);
        Assert.Null(await client.SearchByPhoneAsync("+39 333 1234568"));

        contact.Company = "Neri Spa";
        Assert.True(await client.UpdateContactAsync(id!, contact));
        // Updating an id that does not exist returns false instead of throwing.
        Assert.False(await client.UpdateContactAsync("999", contact));

        var listed = Assert.Single(await client.GetAllContactsAsync());
        Assert.Equal((id, "3CX", "Anna", "Neri", "Neri Spa", "anna@neri.it"),
            (listed.Id, listed.Source, listed.FirstName, listed.LastName, listed.Company, listed.Email));
        Assert.Equal(("02 123", "+39 333 1234567", "06 999"), (listed.PhoneBusiness, listed.PhoneMobile, listed.PhoneHome));
    }

    [Fact]
    public async Task MonitorRaisesACallToTheExtensionOnceAndNoOther()
    {
        using var stands = new StandIns();
        using var monitor = new ThreeCxCallMonitor(stands.Settings());
        var calls = new List<CallEvent>();
        var states = new List<bool>();
        // The lock guards the list because events may arrive on another thread.
        monitor.IncomingCall += (_, call) => { lock (calls) calls.Add(call); };
        monitor.ConnectionChanged += (_, state) => states.Add(state);

        await monitor.StartAsync();
        stands.ThreeCx.PlaceCall("Rossi (+39021234)", "100 Mario Bianchi", "Ringing");
        // This call rings extension 101, not the configured 100, so it must raise nothing.
        stands.ThreeCx.PlaceCall("Verdi (+39029999)", "101 Luca Neri", "Ringing");
        // Five seconds leave room for a duplicate or unwanted event to show up.
        Thread.Sleep(5000);
        await monitor.StopAsync();

        Assert.True(states.First());
        var call = Assert.Single(calls);
        // "Rossi (+39021234)" is split into name and number, and the called number keeps only the
        // extension "100".
        Assert.Equal(("+39021234", "Rossi", "100", true, true), (call.CallerNumber, call.CallerName, call.CalledNumber, call.IsIncoming, call.IsRinging));
    }
}
