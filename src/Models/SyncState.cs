/*
 * Persists the sync bookkeeping (the ID map, the last sync time and the last report) as
 * sync_state.json in the same local folder as the settings. It uses the same pattern as the
 * settings: load, or fall back to defaults, and overwrite the whole file on save. SyncReport and
 * SyncCounters are the nested shapes serialized inside it, with one counter set per direction.
 */
using Newtonsoft.Json;

namespace Egw3cxApp.Models;

/// <summary>
/// Tiene traccia dello stato della sincronizzazione bidirezionale
/// </summary>
public class SyncState
{
    /// <summary>Mappa: EGW Contact ID => 3CX Contact ID</summary>
    public Dictionary<string, string> IdMap { get; set; } = new();

    /// <summary>Timestamp dell'ultima sync riuscita</summary>
    public DateTime? LastSync { get; set; }

    /// <summary>Ultimo risultato di sync</summary>
    public SyncReport? LastReport { get; set; }

    private static string GetFilePath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Egw3cxApp");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "sync_state.json");
    }

    public static SyncState Load()
    {
        var path = GetFilePath();
        // A missing, unreadable or invalid file all give an empty state, in which no contact is
        // mapped yet.
        if (!File.Exists(path)) return new SyncState();
        try
        {
            var json = File.ReadAllText(path);
            return JsonConvert.DeserializeObject<SyncState>(json) ?? new SyncState();
        }
        catch { return new SyncState(); }
    }

    public void Save()
    {
        var path = GetFilePath();
        var json = JsonConvert.SerializeObject(this, Formatting.Indented);
        File.WriteAllText(path, json);
    }

    public void Reset()
    {
        // Reset clears the in-memory state and saves at once, so a later Load also starts empty.
        IdMap.Clear();
        LastSync = null;
        LastReport = null;
        Save();
    }
}

/// <summary>
/// Risultato di una operazione di sincronizzazione
/// </summary>
public class SyncReport
{
    public DateTime StartedAt { get; set; }
    public DateTime CompletedAt { get; set; }

    // EGW -> 3CX
    public SyncCounters EgwTo3cx { get; set; } = new();
    // 3CX -> EGW
    public SyncCounters ThreeCxToEgw { get; set; } = new();

    /// <summary>
    /// Collects the text of errors met during a run, while the counters record per-direction
    /// outcomes.
    /// </summary>
    public List<string> Errors { get; set; } = new();
}

public class SyncCounters
{
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }

    /// <summary>
    /// Example: Created 2, Updated 1, Skipped 0 gives "2 creati, 1 aggiornati, 0 saltati".
    /// </summary>
    public override string ToString() =>
        $"{Created} creati, {Updated} aggiornati, {Skipped} saltati";
}
