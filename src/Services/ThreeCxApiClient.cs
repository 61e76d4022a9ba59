/*
 * Reads and writes the 3CX phone book through its JSON contacts API, mapping each entry to and
 * from Contact. Every request goes through SendAsync, which first calls AuthenticateAsync. That
 * method logs in with user and password, keeps the bearer token and its expiry in fields, and sets
 * the token on the shared HttpClient, so later requests reuse it until shortly before it runs out.
 * Listing reads the whole book in one GET and phone search filters it in memory. Create posts a
 * payload and returns the server's Id; update patches the entry by Id.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Egw3cxApp.Config;
using Egw3cxApp.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Egw3cxApp.Services;

/// <summary>
/// Rubrica 3CX via API (/xapi/v1/Contacts), con lo stesso login del monitor chiamate.
/// </summary>
public class ThreeCxApiClient : IDisposable
{
    private readonly AppSettings _settings;
    private readonly HttpClient _http;
    private string? _accessToken;
    /// <summary>
    /// Login state shared by all requests. A null token forces a login on the first call.
    /// </summary>
    private DateTime _tokenExpiry = DateTime.MinValue;

    public ThreeCxApiClient(AppSettings settings)
    {
        _settings = settings;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Paths start with '/', so a trailing slash on the configured URL is removed.
    /// </summary>
    private string BaseUrl => _settings.ThreeCxUrl.TrimEnd('/');

    /// <summary>
    /// A failed login arrives as UnauthorizedAccessException from AuthenticateAsync and is returned
    /// without logging. A 401 on the GET itself gives the same message.
    /// </summary>
    public async Task<(bool ok, string msg)> HealthCheckAsync()
    {
        try
        {
            var resp = await SendAsync(HttpMethod.Get, "/xapi/v1/Contacts");
            if (resp.IsSuccessStatusCode) return (true, "Connessione a 3CX riuscita!");
            return resp.StatusCode == HttpStatusCode.Unauthorized
                ? (false, "3CX: credenziali errate")
                : (false, $"3CX ha risposto {(int)resp.StatusCode} {resp.ReasonPhrase}");
        }
        catch (UnauthorizedAccessException ex)
        {
            return (false, ex.Message);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "3CX: test connessione fallito");
            return (false, "3CX non raggiungibile: " + ex.Message);
        }
    }

    public async Task<List<Contact>> GetAllContactsAsync()
    {
        var resp = await SendAsync(HttpMethod.Get, "/xapi/v1/Contacts");
        resp.EnsureSuccessStatusCode();

        var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
        // Entries sit in a "value" array; a reply without one yields an empty list.
        var contacts = (json["value"] as JArray ?? new JArray()).Select(ToContact).ToList();
        Log.Information("3CX: letti {Count} contatti", contacts.Count);
        return contacts;
    }

    /// <summary>
    /// Il primo contatto con quel numero (lavoro, cellulare o casa), o null.
    /// </summary>
    public async Task<Contact?> SearchByPhoneAsync(string phoneNumber)
    {
        var contacts = await GetAllContactsAsync();
        return contacts.FirstOrDefault(c => c.HasPhone(phoneNumber));
    }

    public async Task<string?> CreateContactAsync(Contact contact)
    {
        var resp = await SendAsync(HttpMethod.Post, "/xapi/v1/Contacts", ToPayload(contact));
        if (!resp.IsSuccessStatusCode)
        {
            Log.Warning("3CX: creazione contatto {Name} rifiutata ({Code})", contact.FullName, (int)resp.StatusCode);
            return null;
        }

        // The new Id is read from the reply body and is null when missing.
        var id = JObject.Parse(await resp.Content.ReadAsStringAsync())["Id"]?.ToString();
        Log.Information("3CX: creato contatto {Name} (id={Id})", contact.FullName, id);
        return id;
    }

    public async Task<bool> UpdateContactAsync(string id, Contact contact)
    {
        // The id goes unescaped into the key syntax, as in Contacts(12). Every mapped field is
        // sent, empty ones included.
        var resp = await SendAsync(new HttpMethod("PATCH"), $"/xapi/v1/Contacts({id})", ToPayload(contact));
        if (!resp.IsSuccessStatusCode)
            Log.Warning("3CX: aggiornamento contatto {Id} rifiutato ({Code})", id, (int)resp.StatusCode);
        return resp.IsSuccessStatusCode;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, JObject? body = null)
    {
        await AuthenticateAsync();
        var req = new HttpRequestMessage(method, BaseUrl + path);
        if (body != null)
            req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
        return await _http.SendAsync(req);
    }

    /// <summary>
    /// Come ThreeCxCallMonitor: token riusato fino a 10 s dalla scadenza.
    /// </summary>
    private async Task AuthenticateAsync()
    {
        // With expires_in 60, the token is reused for 50 s after login; after that a new login
        // runs.
        if (_accessToken != null && DateTime.Now < _tokenExpiry.AddSeconds(-10))
            return;

        var login = new JObject
        {
            ["Username"] = _settings.ThreeCxUser,
            ["Password"] = _settings.ThreeCxPassword,
            ["SecurityCode"] = ""
        };
        var resp = await _http.PostAsync(BaseUrl + "/webclient/api/Login/GetAccessToken",
            new StringContent(login.ToString(Formatting.None), Encoding.UTF8, "application/json"));
        // A 401 becomes UnauthorizedAccessException, which HealthCheckAsync reports. Other
        // failures throw HttpRequestException.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("3CX: credenziali errate");
        resp.EnsureSuccessStatusCode();

        var token = JObject.Parse(await resp.Content.ReadAsStringAsync())["Token"];
        _accessToken = token?.Value<string>("access_token")
            ?? throw new Exception("Token non trovato nella risposta");
        // Without expires_in, the token is assumed to last 60 s. token cannot be null here, since
        // the line above throws in that case.
        _tokenExpiry = DateTime.Now.AddSeconds(token.Value<int?>("expires_in") ?? 60);
        // The token goes on the client's default headers, so every later request sends it.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
    }

    /// <summary>
    /// Business, Mobile2 and Home map to the three phone fields. Missing fields become empty
    /// strings, and notes, address and Modified are not read.
    /// </summary>
    private static Contact ToContact(JToken c) => new()
    {
        Id = c["Id"]?.ToString() ?? "",
        FirstName = c.Value<string>("FirstName") ?? "",
        LastName = c.Value<string>("LastName") ?? "",
        Company = c.Value<string>("CompanyName") ?? "",
        Email = c.Value<string>("Email") ?? "",
        PhoneBusiness = c.Value<string>("Business") ?? "",
        PhoneMobile = c.Value<string>("Mobile2") ?? "",
        PhoneHome = c.Value<string>("Home") ?? "",
        Source = "3CX"
    };

    /// <summary>
    /// No Id, notes or address are sent, so notes and address never reach 3CX through this client.
    /// </summary>
    private static JObject ToPayload(Contact c) => new()
    {
        ["FirstName"] = c.FirstName,
        ["LastName"] = c.LastName,
        ["CompanyName"] = c.Company,
        ["Email"] = c.Email,
        ["Business"] = c.PhoneBusiness,
        ["Mobile2"] = c.PhoneMobile,
        ["Home"] = c.PhoneHome
    };

    public void Dispose() => _http.Dispose();
}
