/*
 * Reads and writes one user's EGroupware address book over CardDAV, turning vCard 3.0 text into
 * Contact objects and back. Every request goes through one HttpClient that carries Basic
 * credentials set in the constructor and has a 15-second timeout. Reading sends a single REPORT
 * for the whole collection. It parses each returned card with ParseVCard and SplitComponents and
 * takes the contact id from the card's href through ResourceName. Phone search filters that full
 * list in memory. Writing builds the card with BuildVCard and PUTs it to {id}.vcf under the
 * collection URL.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Egw3cxApp.Config;
using Egw3cxApp.Models;
using Serilog;

namespace Egw3cxApp.Services;

/// <summary>
/// Rubrica EGroupware dell'utente via CardDAV ({EgwGroupDavUrl}/{EgwUser}/addressbook/), vCard 3.0.
/// L'id di un contatto e' il nome della sua scheda senza ".vcf".
/// </summary>
public class EgwApiClient : IDisposable
{
    private static readonly XNamespace Dav = "DAV:";
    private static readonly XNamespace CardDav = "urn:ietf:params:xml:ns:carddav";
    private static readonly string[] RevFormats =
        { "yyyyMMdd'T'HHmmss'Z'", "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyyMMdd'T'HHmmss", "yyyy-MM-dd'T'HH:mm:ss", "yyyyMMdd", "yyyy-MM-dd" };

    /// <summary>
    /// Asks for the ETag and the full card of every member and carries no filter, so the reply is
    /// read as the whole address book.
    /// </summary>
    private const string ReportBody =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
        "<C:addressbook-query xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:carddav\">" +
        "<D:prop><D:getetag/><C:address-data/></D:prop></C:addressbook-query>";

    private const string PropfindBody =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
        "<D:propfind xmlns:D=\"DAV:\"><D:prop><D:resourcetype/><D:displayname/></D:prop></D:propfind>";

    private readonly HttpClient _http;
    private readonly string _addressBookUrl;

    public EgwApiClient(AppSettings settings)
    {
        // The user name is escaped as a path segment, so "a b" becomes "a%20b". The trailing slash
        // matters because card names are appended straight after it.
        _addressBookUrl = settings.EgwGroupDavUrl + "/" + Uri.EscapeDataString(settings.EgwUser) + "/addressbook/";
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.EgwUser + ":" + settings.EgwPassword));
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
    }

    /// <summary>
    /// Only 207 Multi-Status counts as success. Network errors and timeouts are logged and returned
    /// as a message instead of thrown.
    /// </summary>
    public async Task<(bool ok, string msg)> HealthCheckAsync()
    {
        try
        {
            var resp = await SendDavAsync("PROPFIND", "0", PropfindBody);
            return (int)resp.StatusCode switch
            {
                207 => (true, "Connessione a EGW riuscita!"),
                401 => (false, "EGW: credenziali errate"),
                var code => (false, $"EGW ha risposto {code} {resp.ReasonPhrase}")
            };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "EGW: test connessione fallito");
            return (false, "EGW non raggiungibile: " + ex.Message);
        }
    }

    public async Task<List<Contact>> GetAllContactsAsync()
    {
        var resp = await SendDavAsync("REPORT", "1", ReportBody);
        if ((int)resp.StatusCode != 207)
            throw new HttpRequestException($"EGW: REPORT ha risposto {(int)resp.StatusCode} {resp.ReasonPhrase}");

        var xml = XDocument.Parse(await resp.Content.ReadAsStringAsync());
        var contacts = new List<Contact>();
        foreach (var response in xml.Descendants(Dav + "response"))
        {
            var href = response.Element(Dav + "href")?.Value ?? "";
            var card = response.Descendants(CardDav + "address-data").FirstOrDefault()?.Value;
            if (string.IsNullOrEmpty(card)) continue;

            var contact = ParseVCard(card!);
            // The id comes from the href, not from the card's UID property, which ParseVCard does
            // not read.
            contact.Id = ResourceName(href);
            contacts.Add(contact);
        }

        Log.Information("EGW: letti {Count} contatti", contacts.Count);
        return contacts;
    }

    public async Task<List<Contact>> SearchByPhoneAsync(string phoneNumber)
    {
        // Downloads the whole book on each call and returns every match, where the 3CX client
        // returns only the first.
        var contacts = await GetAllContactsAsync();
        return contacts.Where(c => c.HasPhone(phoneNumber)).ToList();
    }

    /// <summary>
    /// Crea una nuova scheda; ritorna il suo id, o null se il server la rifiuta.
    /// </summary>
    public async Task<string?> CreateContactAsync(Contact contact)
    {
        var uid = Guid.NewGuid().ToString();
        var req = new HttpRequestMessage(HttpMethod.Put, _addressBookUrl + uid + ".vcf")
        {
            Content = new StringContent(BuildVCard(contact, uid), Encoding.UTF8, "text/vcard")
        };
        // If-None-Match: * asks the server to refuse the PUT when a card of that name already
        // exists; such a refusal makes the method return null.
        req.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Any);

        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
        {
            Log.Warning("EGW: creazione contatto {Name} rifiutata ({Code})", contact.FullName, (int)resp.StatusCode);
            return null;
        }

        // If the server stored the card under another name and says so in Location, that name
        // becomes the id; otherwise the GUID does.
        var id = resp.Headers.Location != null ? ResourceName(resp.Headers.Location.OriginalString) : uid;
        Log.Information("EGW: creato contatto {Name} (id={Id})", contact.FullName, id);
        return id;
    }

    public async Task<bool> UpdateContactAsync(string id, Contact contact)
    {
        // No If-Match is sent, so the card is replaced whatever its current ETag. The id doubles
        // as UID and is escaped here because ResourceName returns it unescaped.
        var resp = await _http.PutAsync(_addressBookUrl + Uri.EscapeDataString(id) + ".vcf",
            new StringContent(BuildVCard(contact, id), Encoding.UTF8, "text/vcard"));
        if (!resp.IsSuccessStatusCode)
            Log.Warning("EGW: aggiornamento contatto {Id} rifiutato ({Code})", id, (int)resp.StatusCode);
        return resp.IsSuccessStatusCode;
    }

    private Task<HttpResponseMessage> SendDavAsync(string method, string depth, string body)
    {
        var req = new HttpRequestMessage(new HttpMethod(method), _addressBookUrl)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/xml")
        };
        req.Headers.Add("Depth", depth);
        return _http.SendAsync(req);
    }

    /// <summary>
    /// ".../addressbook/1234.vcf" gives "1234".
    /// </summary>
    private static string ResourceName(string href)
    {
        var name = Uri.UnescapeDataString(href.TrimEnd('/'));
        name = name.Substring(name.LastIndexOf('/') + 1);
        return name.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }

    /// <summary>
    /// Legge una vCard: righe ripiegate, escape, N (o FN se N e' vuoto), TEL per tipo WORK/CELL/HOME.
    /// </summary>
    private static Contact ParseVCard(string card)
    {
        var contact = new Contact { Source = "EGW" };
        var fullName = "";
        // Unfolds continuation lines by dropping each line break that is followed by a space or
        // tab, so "NOTE:ab", a line break and " cd" become "NOTE:abcd".
        var unfolded = Regex.Replace(card, @"\r?\n[ \t]", "");

        foreach (var line in unfolded.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;

            var nameAndParams = line.Substring(0, colon).Split(';');
            // Drops a group prefix, so "item1.TEL" gives "TEL". Without a dot, IndexOf gives -1
            // and the whole name is kept.
            var property = nameAndParams[0].Substring(nameAndParams[0].IndexOf('.') + 1).ToUpperInvariant();
            // Each parameter's value after '=' is split at commas, so "TYPE=WORK,VOICE" gives WORK
            // and VOICE. A bare "CELL" with no '=' is kept whole.
            var types = nameAndParams.Skip(1)
                .SelectMany(p => p.Substring(p.IndexOf('=') + 1).Split(','))
                .Select(t => t.Trim('"').ToUpperInvariant())
                .ToList();
            var values = SplitComponents(line.Substring(colon + 1));
            string Part(int i) => i < values.Count ? values[i] : "";

            switch (property)
            {
                case "N":
                    contact.LastName = Part(0);
                    contact.FirstName = Part(1);
                    break;
                case "FN": fullName = Part(0); break;
                case "ORG": contact.Company = Part(0); break;
                // Fills Email only while it is still empty, so the first non-empty EMAIL line
                // wins.
                case "EMAIL" when contact.Email == "": contact.Email = Part(0); break;
                case "NOTE": contact.Notes = string.Join(";", values); break;
                // Taken only while all three address fields are empty. Components 2, 3 and 5 are
                // street, locality and postal code; region and country are dropped.
                case "ADR" when contact.Street == "" && contact.City == "" && contact.PostalCode == "":
                    contact.Street = Part(2);
                    contact.City = Part(3);
                    contact.PostalCode = Part(5);
                    break;
                // Fax numbers are skipped. CELL is checked before HOME and WORK, so
                // "TYPE=CELL,WORK" goes to the mobile field, and a TEL with none of the three
                // types is dropped.
                case "TEL" when !types.Contains("FAX"):
                    if (types.Contains("CELL")) contact.PhoneMobile = Part(0);
                    else if (types.Contains("HOME")) contact.PhoneHome = Part(0);
                    else if (types.Contains("WORK")) contact.PhoneBusiness = Part(0);
                    break;
                case "REV" when DateTime.TryParseExact(Part(0), RevFormats, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var rev):
                    contact.Modified = rev;
                    break;
            }
        }

        // FN is a fallback used only when N left FullName empty. It is split at the first space,
        // so "A B C" gives first name "A" and last name "B C".
        if (contact.FullName == "" && fullName != "")
        {
            var parts = fullName.Split(' ', 2);
            contact.FirstName = parts[0];
            contact.LastName = parts.Length > 1 ? parts[1] : "";
        }
        return contact;
    }

    /// <summary>
    /// Divide un valore ai ';' non preceduti da '\' e toglie gli escape di vCard.
    /// </summary>
    private static List<string> SplitComponents(string value)
    {
        // A backslash takes the next character literally, except n or N, which become a newline,
        // so a\;b;c gives "a;b" and "c". A trailing lone backslash is kept, commas are not split
        // on, and an empty value gives one empty part.
        var parts = new List<string>();
        var current = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (c == '\\' && i + 1 < value.Length)
            {
                var next = value[++i];
                current.Append(next is 'n' or 'N' ? '\n' : next);
            }
            else if (c == ';')
            {
                parts.Add(current.ToString());
                current.Clear();
            }
            else current.Append(c);
        }
        parts.Add(current.ToString());
        return parts;
    }

    private static string BuildVCard(Contact contact, string uid)
    {
        var sb = new StringBuilder();
        // Add writes nothing when every value is empty. N and FN are appended directly because
        // vCard 3.0 requires them even when they are empty.
        void Add(string property, params string[] values)
        {
            if (values.All(string.IsNullOrEmpty)) return;
            sb.Append(property).Append(':').Append(string.Join(";", values.Select(Escape))).Append("\r\n");
        }

        sb.Append("BEGIN:VCARD\r\nVERSION:3.0\r\n");
        Add("UID", uid);
        sb.Append("N:").Append(Escape(contact.LastName)).Append(';').Append(Escape(contact.FirstName)).Append(";;;\r\n");
        sb.Append("FN:").Append(Escape(contact.FullName)).Append("\r\n");
        Add("ORG", contact.Company);
        Add("EMAIL;TYPE=INTERNET", contact.Email);
        Add("TEL;TYPE=WORK,VOICE", contact.PhoneBusiness);
        Add("TEL;TYPE=CELL", contact.PhoneMobile);
        Add("TEL;TYPE=HOME,VOICE", contact.PhoneHome);
        Add("ADR;TYPE=WORK", "", "", contact.Street, contact.City, "", contact.PostalCode, "");
        Add("NOTE", contact.Notes);
        sb.Append("END:VCARD\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Backslashes are doubled first so the ones added next are not doubled again. CRLF is replaced
    /// before LF so it becomes a single \n: "a;b", CRLF and "c" become a\;b\nc.
    /// </summary>
    private static string Escape(string value) => value
        .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
        .Replace("\r\n", "\\n").Replace("\n", "\\n");

    public void Dispose() => _http.Dispose();
}
