/*
 * Keeps the contacts of EGW and 3CX in step. Each run loads every contact from both clients,
 * pushes each EGW contact to 3CX (by a saved ID pair, by a key match, or as a new contact), then
 * copies 3CX contacts that no pair covers back to EGW. The pairs live in a SyncState loaded in the
 * constructor and saved at the end of a run that finishes both passes, so later runs skip key
 * matching for known pairs. Start arms a timer, RunSyncAsync can also be called directly, and a
 * flag turns an overlapping call into an error report.
 */
using Egw3cxApp.Config;
using Egw3cxApp.Models;
using Serilog;

namespace Egw3cxApp.Services;

/// <summary>
/// Servizio di sincronizzazione automatica dei contatti tra EGW e 3CX.
/// Strategia: abbinamento per chiave del contatto, con mappatura degli ID salvata tra le sync.
/// </summary>
public class ContactSyncService : IDisposable
{
    private readonly EgwApiClient _egw;
    private readonly ThreeCxApiClient _threecx;
    private readonly AppSettings _settings;
    /// <summary>
    /// Null until Start arms it, and again after Stop.
    /// </summary>
    private System.Threading.Timer? _timer;
    /// <summary>
    /// True for the whole of a run; RunSyncAsync checks it first and refuses to start a second run
    /// while it is set.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Holds the map from EGW ID to 3CX ID, the last sync time and the last report; loaded once and
    /// written back by RunSyncAsync.
    /// </summary>
    private SyncState _state;

    /// <summary>
    /// Raised after every run that got past the busy check, including runs that ended with a fatal
    /// error.
    /// </summary>
    public event EventHandler<SyncReport>? SyncCompleted;

    public bool IsSyncing => _syncing;

    public ContactSyncService(EgwApiClient egw, ThreeCxApiClient threecx, AppSettings settings)
    {
        _egw = egw;
        _threecx = threecx;
        _settings = settings;
        _state = SyncState.Load();
    }

    public void Start()
    {
        // With sync disabled no timer exists, so only direct calls to RunSyncAsync run a sync.
        if (!_settings.SyncEnabled)
        {
            Log.Information("Sync: disabilitata nelle impostazioni");
            return;
        }

        // With an interval of 15, the first run comes 30 seconds after Start and then one every 15
        // minutes.
        var interval = TimeSpan.FromMinutes(_settings.SyncIntervalMinutes);
        // The timer discards the returned report, so timed runs reach callers only through
        // SyncCompleted.
        _timer = new System.Threading.Timer(async _ => await RunSyncAsync(),
            null, TimeSpan.FromSeconds(30), interval);
        Log.Information("Sync: avviata, intervallo {Interval} minuti", _settings.SyncIntervalMinutes);
    }

    public void Stop()
    {
        // Disposing the timer stops further callbacks; a run already in progress goes on to its
        // end.
        _timer?.Dispose();
        _timer = null;
        Log.Information("Sync: fermata");
    }

    /// <summary>
    /// Esegue una sincronizzazione completa.
    /// </summary>
    public async Task<SyncReport> RunSyncAsync()
    {
        if (_syncing)
        {
            Log.Warning("Sync: già in corso, skip");
            // This report has no StartedAt, and no SyncCompleted event is raised for it.
            return new SyncReport { Errors = { "Sync già in corso" } };
        }

        _syncing = true;
        var report = new SyncReport { StartedAt = DateTime.Now };

        Log.Information("=== SYNC: inizio ===");

        try
        {
            // 1. Carica contatti da entrambi i sistemi
            var egwContacts = await _egw.GetAllContactsAsync();
            var threecxContacts = await _threecx.GetAllContactsAsync();

            Log.Information("Sync: caricati EGW={EgwCount}, 3CX={ThreecxCount}",
                egwContacts.Count, threecxContacts.Count);

            // 2. Dizionari chiave → contatto per ricerca rapida
            var threecxByKey = new Dictionary<string, Contact>();
            // Contacts with an empty key are left out. TryAdd keeps the first contact for a
            // duplicate key, so if two 3CX contacts share a key, only the first can be found by
            // key.
            foreach (var c in threecxContacts)
            {
                var key = c.GetMatchKey();
                if (!string.IsNullOrEmpty(key))
                    threecxByKey.TryAdd(key, c);
            }

            var egwByKey = new Dictionary<string, Contact>();
            foreach (var c in egwContacts)
            {
                var key = c.GetMatchKey();
                if (!string.IsNullOrEmpty(key))
                    egwByKey.TryAdd(key, c);
            }

            // 3. EGW → 3CX: per ogni contatto EGW
            foreach (var egwContact in egwContacts)
            {
                // Without an EGW ID the contact can't be stored in IdMap, so it is skipped.
                if (string.IsNullOrEmpty(egwContact.Id)) continue;

                try
                {
                    // An empty key finds nothing in threecxByKey, because empty keys were never
                    // added, so an unmapped contact with an empty key is created in 3CX.
                    var matchKey = egwContact.GetMatchKey();

                    // Se già mappato in sync precedente, aggiorna direttamente
                    if (_state.IdMap.GetValueOrDefault(egwContact.Id) is { } threecxId)
                    {
                        var ok = await _threecx.UpdateContactAsync(threecxId, egwContact);
                        if (ok) report.EgwTo3cx.Updated++;
                        continue;
                    }

                    // Cerca match per chiave nel batch 3CX
                    if (threecxByKey.TryGetValue(matchKey, out var existing))
                    {
                        // Match trovato → aggiorna e mappa
                        if (!string.IsNullOrEmpty(existing.Id))
                        {
                            // As for a mapped pair, a refused update is not counted; the pair stays
                            // mapped, so the next run updates it again.
                            var ok = await _threecx.UpdateContactAsync(existing.Id, egwContact);
                            _state.IdMap[egwContact.Id] = existing.Id;
                            if (ok) report.EgwTo3cx.Updated++;
                        }

                        // Rimuovi dal batch per non ri-matchare
                        threecxByKey.Remove(matchKey);
                    }
                    else
                    {
                        // Nessun match → crea nuovo contatto
                        var newId = await _threecx.CreateContactAsync(egwContact);
                        // A null ID means nothing was created; no pair is stored, so the next run
                        // tries key matching or creation again.
                        if (newId != null)
                        {
                            _state.IdMap[egwContact.Id] = newId;
                            report.EgwTo3cx.Created++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one contact is recorded and the loop moves on to the next.
                    report.Errors.Add($"EGW→3CX [{egwContact.Id}]: {ex.Message}");
                }
            }

            // 4. 3CX → EGW: contatti 3CX non mappati
            var mappedThreecxIds = new HashSet<string>(_state.IdMap.Values);
            // The set is built after step 3, so 3CX contacts paired in that step are skipped here.
            // Contacts created in step 3 are not in this list at all, because it was loaded at the
            // start.
            foreach (var threecxContact in threecxContacts)
            {
                if (string.IsNullOrEmpty(threecxContact.Id) ||
                    mappedThreecxIds.Contains(threecxContact.Id)) continue;

                try
                {
                    var matchKey = threecxContact.GetMatchKey();

                    if (egwByKey.TryGetValue(matchKey, out var existing))
                    {
                        if (!string.IsNullOrEmpty(existing.Id))
                        {
                            var ok = await _egw.UpdateContactAsync(existing.Id, threecxContact);
                            // IdMap is always keyed by EGW ID and holds the 3CX ID, whichever
                            // direction made the pair.
                            _state.IdMap[existing.Id] = threecxContact.Id;
                            if (ok) report.ThreeCxToEgw.Updated++;
                        }
                    }
                    else
                    {
                        var newId = await _egw.CreateContactAsync(threecxContact);
                        if (newId != null)
                        {
                            _state.IdMap[newId] = threecxContact.Id;
                            report.ThreeCxToEgw.Created++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    report.Errors.Add($"3CX→EGW [{threecxContact.Id}]: {ex.Message}");
                }
            }

            // 5. Salva stato sync
            _state.LastSync = DateTime.Now;
            _state.LastReport = report;
            // Reached only when both passes finish. After a fatal error the pairs added in memory
            // stay in _state for later runs in this process but are not saved.
            _state.Save();
        }
        catch (Exception ex)
        {
            // These are exceptions outside the per-contact try blocks, such as a failure to load
            // either contact list.
            report.Errors.Add($"Errore fatale: {ex.Message}");
            Log.Error(ex, "Sync: errore fatale");
        }
        finally
        {
            // Cleared in finally so that a failed run doesn't block later runs.
            _syncing = false;
            report.CompletedAt = DateTime.Now;
        }

        Log.Information("=== SYNC: completata. EGW→3CX: {E23}, 3CX→EGW: {T2E}, Errori: {Err} ===",
            report.EgwTo3cx, report.ThreeCxToEgw, report.Errors.Count);

        // Handlers run on the thread that ran the sync, before the report is returned.
        SyncCompleted?.Invoke(this, report);
        return report;
    }

    /// <summary>
    /// Resetta lo stato di sync (forza re-match).
    /// </summary>
    public void ResetState()
    {
        _state.Reset();
        Log.Warning("Sync: stato resettato");
    }

    public void Dispose()
    {
        // Stops the timer only; unlike Stop, it writes no log entry.
        _timer?.Dispose();
    }
}
