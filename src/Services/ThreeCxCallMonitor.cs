/*
 * Watches the phone system's active-calls list by polling it every two seconds and raises
 * IncomingCall once for each new call addressed to the configured extension. StartAsync tries to
 * log in, then launches PollActiveCallsAsync. Each pass of that loop refreshes the bearer token
 * through AuthenticateAsync, fetches the list and hands it to ProcessActiveCalls, which turns
 * matching calls into CallEvents. ConnectionChanged fires only when the connected flag actually
 * flips. StopAsync cancels the shared token source and waits for the loop to end.
 */
using Egw3cxApp.Config;
using Egw3cxApp.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Net.Http.Headers;
using System.Text;

namespace Egw3cxApp.Services;

public class ThreeCxCallMonitor : IDisposable
{
    private readonly AppSettings _settings;
    private readonly HttpClient _http;
    private CancellationTokenSource? _cts;
    private Task? _pollTask;
    private bool _isConnected;
    private string? _accessToken;
    private DateTime _tokenExpiry = DateTime.MinValue;
    /// <summary>
    /// Holds the IDs already raised; it is cleared once it holds more than 100 entries.
    /// </summary>
    private readonly HashSet<string> _notifiedCallIds = new(); // evita duplicati

    public event EventHandler<CallEvent>? IncomingCall;
    public event EventHandler<bool>? ConnectionChanged;

    public bool IsConnected => _isConnected;

    public ThreeCxCallMonitor(AppSettings settings)
    {
        _settings = settings;
        // A request that hits the 10-second timeout throws, and the polling loop counts it as an
        // error.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task StartAsync()
    {
        _cts = new CancellationTokenSource();

        try
        {
            await AuthenticateAsync();
            SetConnected(true);
            Log.Information("3CX: autenticazione riuscita, avvio polling chiamate");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "3CX: autenticazione iniziale fallita");
            SetConnected(false);
        }

        // The loop starts even when the first login failed, because each pass retries
        // authentication.
        _pollTask = PollActiveCallsAsync(_cts.Token);
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        if (_pollTask != null)
        {
            try { await _pollTask; }
            catch (OperationCanceledException) { }
        }
        SetConnected(false);
    }

    private async Task AuthenticateAsync()
    {
        // The token is reused until 10 seconds before expiry; with expires_in 60 it is renewed
        // after about 50 seconds.
        if (_accessToken != null && DateTime.Now < _tokenExpiry.AddSeconds(-10))
            return;

        var baseUrl = _settings.ThreeCxUrl.TrimEnd('/');
        var body = new
        {
            Username = _settings.ThreeCxUser,
            Password = _settings.ThreeCxPassword,
            SecurityCode = ""
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(body),
            Encoding.UTF8,
            "application/json");

        var resp = await _http.PostAsync(baseUrl + "/webclient/api/Login/GetAccessToken", content);
        resp.EnsureSuccessStatusCode();

        var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
        // A response without a token throws, and StartAsync or the polling loop catches it.
        _accessToken = json.SelectToken("Token.access_token")?.Value<string>()
            ?? throw new Exception("Token non trovato nella risposta");

        // A missing expires_in counts as 60 seconds.
        var expiresIn = json.SelectToken("Token.expires_in")?.Value<int>() ?? 60;
        _tokenExpiry = DateTime.Now.AddSeconds(expiresIn);
        // The header is set on the shared client, so every later request carries the current
        // token.
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", _accessToken);

        Log.Information("3CX: token ottenuto (scade tra {Exp}s)", expiresIn);
    }

    private async Task PollActiveCallsAsync(CancellationToken ct)
    {
        var baseUrl = _settings.ThreeCxUrl.TrimEnd('/');
        int errorCount = 0;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await AuthenticateAsync();

                var resp = await _http.GetAsync(baseUrl + "/xapi/v1/ActiveCalls", ct);

                if (resp.IsSuccessStatusCode)
                {
                    // errorCount is reset only when a success restores a lost connection.
                    if (!_isConnected)
                    {
                        SetConnected(true);
                        errorCount = 0;
                    }

                    var json = await resp.Content.ReadAsStringAsync(ct);
                    ProcessActiveCalls(json);
                }
                else
                {
                    Log.Warning("3CX: ActiveCalls ha risposto {Code}", (int)resp.StatusCode);
                }

                // Svuota gli ID notificati quando superano 100
                if (_notifiedCallIds.Count > 100)
                    _notifiedCallIds.Clear();

                await Task.Delay(2000, ct); // Polling ogni 2 secondi
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // HttpClient timeouts also throw OperationCanceledException, but the filter sends
                // them to the general catch unless our own token was cancelled.
                break;
            }
            catch (Exception ex)
            {
                errorCount++;
                Log.Warning(ex, "3CX polling: errore ({Count})", errorCount);
                if (errorCount >= 3) SetConnected(false);

                // The backoff grows 5 seconds per error: 5, 10, 15 s (the connection is marked
                // lost at the third error), then caps at 30 s from the sixth error on.
                var wait = Math.Min(errorCount * 5000, 30000);
                try { await Task.Delay(wait, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private void ProcessActiveCalls(string json)
    {
        try
        {
            var obj = JObject.Parse(json);
            // The response is expected to hold its calls in a "value" array; a missing or empty
            // array is ignored.
            var calls = obj["value"] as JArray;

            if (calls == null || calls.Count == 0) return;

            foreach (var call in calls)
            {
                // In 3CX Id e' un integer, lo converto in stringa
                var callId = call.Value<int?>("Id")?.ToString()
                          ?? call.Value<string>("Id") ?? "";

                // Salta se gia' notificata
                if (_notifiedCallIds.Contains(callId)) continue;

                var caller = call.Value<string>("Caller") ?? "";
                var callee = call.Value<string>("Callee") ?? "";
                var status = call.Value<string>("Status") ?? "";

                Log.Debug("3CX ActiveCall: id={Id} caller={Caller} callee={Callee} status={Status}",
                    callId, caller, callee, status);

                // Solo chiamate verso il nostro interno
                if (!callee.StartsWith(_settings.ThreeCxExtension + " ")) continue;

                // Calls reaching this point passed the callee check, which needs the extension
                // followed by a space, so extension 101 matches "101 X" but not "1010 X".
                var phoneNumber = ExtractPhoneNumber(caller);
                var callerName = ExtractCallerName(caller);

                if (string.IsNullOrEmpty(phoneNumber)) continue;

                // The ID is recorded before the event is raised, so each call is raised once. A
                // call first seen ringing is not reported again when answered. Calls with no
                // usable number are not recorded and are examined again on every poll.
                _notifiedCallIds.Add(callId);

                // Ringing or Routing give the event type "Ringing"; any other status is reported
                // as "Answered".
                var isRinging = status.Equals("Ringing",StringComparison.OrdinalIgnoreCase)
                             || status.Equals("Routing",StringComparison.OrdinalIgnoreCase);

                var evt = new CallEvent
                {
                    EventType = isRinging ? "Ringing" : "Answered",
                    CallId = callId,
                    CallerNumber = phoneNumber,
                    CallerName = callerName,
                    CalledNumber = _settings.ThreeCxExtension,
                    Direction = "Inbound",
                    Timestamp = DateTime.Now
                };

                Log.Information("3CX: CHIAMATA RILEVATA! Da {Number} ({Name}) - stato: {Status}", phoneNumber, callerName, status);
                // Handlers run synchronously inside this loop. An exception thrown by a handler
                // lands in the catch below and skips the remaining calls in that response.
                IncomingCall?.Invoke(this, evt);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "3CX: errore parsing ActiveCalls");
        }
    }

    private static string ExtractPhoneNumber(string callerRaw)
    {
        if (string.IsNullOrEmpty(callerRaw)) return "";
        
        // Formato: "NOME (+NUMERO)"
        var m = System.Text.RegularExpressions.Regex.Match(callerRaw, @"\(([0-9+]+)\)");
        // Example: "X (+3902123)" yields "+3902123". Otherwise the first run of six or more digits
        // or plus signs is used, and failing that the whole trimmed string.
        if (m.Success) return m.Groups[1].Value;
        
        // Prova senza parentesi
        m = System.Text.RegularExpressions.Regex.Match(callerRaw, @"([0-9+]{6,})");
        if (m.Success) return m.Groups[1].Value;
        
        return callerRaw.Trim();
    }

    private static string ExtractCallerName(string callerRaw)
    {
        // Example: "X (+3902123)" becomes "X", and "101 X" loses its leading digits and becomes
        // "X".
        if (string.IsNullOrEmpty(callerRaw)) return "";
        
        // Formato: "NOME (+NUMERO)"
        // Rimuovi il numero tra parentesi
        var name = System.Text.RegularExpressions.Regex.Replace(callerRaw, @"\([^)]+\)", "").Trim();
        
        // Rimuovi eventuali prefissi numerici iniziali
        name = System.Text.RegularExpressions.Regex.Replace(name, @"^\d+\s*", "").Trim();
        
        return name;
    }

    private void SetConnected(bool connected)
    {
        if (_isConnected != connected)
        {
            _isConnected = connected;
            ConnectionChanged?.Invoke(this, connected);
        }
    }

    public void Dispose()
    {
        // Dispose cancels without waiting for the loop and raises no ConnectionChanged; StopAsync
        // lets the loop finish first.
        _cts?.Cancel();
        _cts?.Dispose();
        _http.Dispose();
    }
}
