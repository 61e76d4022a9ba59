/*
 * Tests EgwApiClient against the EGroupware server that a fresh StandIns starts for each test. The
 * first test makes a round trip through the client: create, search by phone, update and list. It
 * checks that every field comes back unchanged, including a company with a comma and a semicolon
 * and notes with a newline. The second test writes a raw vCard over GroupDAV with basic
 * authentication, bypassing the client, and then checks how the client parses that card.
 */
using System.Net.Http.Headers;
using System.Text;
using Egw3cxApp.Models;
using Egw3cxApp.Services;

namespace Egw3cxApp.Tests;

public class EgwApiClientTests
{
    [Fact]
    public async Task CreatedContactIsFoundByPhoneUpdatedAndListedWithEveryField()
    {
        using var stands = new StandIns();
        using var client = new EgwApiClient(stands.Settings());
        var contact = new Contact
        {
            FirstName = "Anna", LastName = "Neri", Company = "Neri, Rossi; Soci", Email = "anna@neri.it",
            PhoneBusiness = "+39 02 123", PhoneMobile = "333 1234567", PhoneHome = "06 999",
            Street = "Via Roma 1", City = "Milano", PostalCode = "20100", Notes = "riga uno\nriga due"
        };

        var id = await client.CreateContactAsync(contact);
        Assert.NotNull(id);
        // The stored number is "+39 02 123", but the search is written with a 0039 prefix and a
        // hyphen, so the search must still match it.
        Assert.Equal(id, Assert.Single(await client.SearchByPhoneAsync("0039 02-123")).Id);
        // This number differs only in its last digit, so numbers that are merely close must not
        // match.
        Assert.Empty(await client.SearchByPhoneAsync("+39 02 124"));

        contact.City = "Roma";
        Assert.True(await client.UpdateContactAsync(id!, contact));

        // Single also proves that the update replaced the card instead of adding a second one.
        var listed = Assert.Single(await client.GetAllContactsAsync());
        Assert.Equal(id, listed.Id);
        Assert.Equal("EGW", listed.Source);
        // Company and Notes hold a comma, a semicolon and a newline, which the vCard text must
        // carry through unchanged.
        foreach (var field in new Func<Contact, string>[] { c => c.FirstName, c => c.LastName, c => c.Company, c => c.Email,
            c => c.PhoneBusiness, c => c.PhoneMobile, c => c.PhoneHome, c => c.Street, c => c.City, c => c.PostalCode, c => c.Notes })
            Assert.Equal(field(contact), field(listed));
    }

    [Fact]
    public async Task CardsAreReadWithFoldedLinesTelTypesAndFnWhenNIsEmpty()
    {
        using var stands = new StandIns();
        var settings = stands.Settings();
        using (var http = new HttpClient())
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(StandIns.User + ":" + StandIns.Password)));
            // N is empty, so the name must come from FN. The NOTE line continues on a line
            // starting with two spaces, and folding drops the line break plus one space.
            var card = "BEGIN:VCARD\r\nVERSION:3.0\r\nN:;;;;\r\nFN:Carlo Bianchi\r\nNOTE:una nota \r\n  ripiegata\r\n" +
                       "TEL;TYPE=WORK,FAX:02 000\r\nTEL;TYPE=CELL:333 111\r\nitem1.TEL;TYPE=HOME:06 222\r\nTEL;TYPE=WORK,VOICE:02 333\r\n" +
                       "REV:20260101T100000Z\r\nEND:VCARD\r\n";
            // The file name 77.vcf becomes the contact id.
            var resp = await http.PutAsync(settings.EgwGroupDavUrl + "/demo/addressbook/77.vcf", new StringContent(card));
            resp.EnsureSuccessStatusCode();
        }
        using var client = new EgwApiClient(settings);

        var read = Assert.Single(await client.GetAllContactsAsync());

        Assert.Equal("77", read.Id);
        Assert.Equal(("Carlo", "Bianchi"), (read.FirstName, read.LastName));
        // "una nota " plus " ripiegata" after removing one space of the fold gives two spaces in
        // the middle.
        Assert.Equal("una nota  ripiegata", read.Notes);
        // The WORK,FAX number is skipped even though it comes first. The item1. group prefix still
        // yields the home number.
        Assert.Equal(("02 333", "333 111", "06 222"), (read.PhoneBusiness, read.PhoneMobile, read.PhoneHome));
        Assert.Equal(new DateTime(2026, 1, 1, 10, 0, 0), read.Modified);
    }
}
