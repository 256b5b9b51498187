/*
 * Keeps per-song and per-plan sync bookkeeping in a JSON file in the app data folder, and defines
 * the result record of a plan pull. The store loads once in its constructor, and every Mark method
 * writes the whole file back at once unless MarkSynced is told not to save. GetSong and GetPlan
 * create an empty state on first access, so a lookup also adds the key. Read and write errors are
 * swallowed: an unreadable file starts empty, and a failed save leaves the change only in memory.
 */
using System.Text.Json;

namespace Lanrotor.Core.Cloud;

/// <summary>Pull-Ergebnis für einen Ablaufplan.</summary>
public sealed record CloudPullResult(CloudPlanState State, string Message, long RemoteRevision = 0, CloudPlan? Remote = null)
{
    /// <summary>
    /// Needs both the Current state and a positive remote revision, so UpToDate, whose revision is
    /// 0, does not count as applied.
    /// </summary>
    public bool Applied => State == CloudPlanState.Current && RemoteRevision > 0;
    public static CloudPullResult Offline() => new(CloudPlanState.Offline, "Offline – lokaler Stand wird verwendet.");
    public static CloudPullResult UpToDate() => new(CloudPlanState.Current, "");
}

/// <summary>Lokaler Sync-Metastatus je Song/Plan (persistiert in LocalState).</summary>
public sealed class CloudRecordState
{
    /// <summary>Zuletzt mit der Cloud abgeglichene Revision (0 = noch nie hochgeladen).</summary>
    public long Rev { get; set; }
    public long SyncedUtc { get; set; }
    /// <summary>Lokaler UpdatedUtc-Stand, bei dem Rev zuletzt bestätigt wurde.</summary>
    public long LocalStamp { get; set; }
    public bool PendingUpload { get; set; }
    public string? Title { get; set; }
}

public sealed class CloudStateStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public Dictionary<string, CloudRecordState> Songs { get; set; } = new();
    public Dictionary<string, CloudRecordState> Plans { get; set; } = new();

    private readonly string _path;

    public CloudStateStore(string appDataDir)
    {
        // Creating the folder first keeps the later file write from failing on a missing
        // directory.
        Directory.CreateDirectory(appDataDir);
        _path = Path.Combine(appDataDir, "cloud-state.json");
        Load();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(_path));
            if (data is null) return;
            // Null dictionaries in the file become empty ones.
            Songs = data.Songs ?? new();
            Plans = data.Plans ?? new();
        }
        catch
        {
            Songs = new();
            Plans = new();
        }
    }

    public void Save()
    {
        try
        {
            var data = new Data { Songs = Songs, Plans = Plans };
            // The whole state is rewritten on each save; nothing is merged with what is already in
            // the file.
            File.WriteAllText(_path, JsonSerializer.Serialize(data, Json));
        }
        catch { }
    }

    private sealed class Data
    {
        public Dictionary<string, CloudRecordState> Songs { get; set; } = new();
        public Dictionary<string, CloudRecordState> Plans { get; set; } = new();
    }

    /// <summary>
    /// On a miss the assignment stores a new state and returns it, so callers change the stored
    /// object itself.
    /// </summary>
    public CloudRecordState GetSong(string key) => Songs.TryGetValue(key, out var s) ? s : Songs[key] = new();
    public CloudRecordState GetPlan(string key) => Plans.TryGetValue(key, out var s) ? s : Plans[key] = new();

    public void MarkSongPending(string key, string? title)
    {
        var s = GetSong(key);
        s.PendingUpload = true;
        if (!string.IsNullOrWhiteSpace(title)) s.Title = title;
        Save();
    }

    public void MarkPlanPending(string key, string? name)
    {
        var s = GetPlan(key);
        s.PendingUpload = true;
        if (!string.IsNullOrWhiteSpace(name)) s.Title = name;
        Save();
    }

    /// <summary>Listet alle lokalen Änderungen, die noch nicht hochgeladen wurden.</summary>
    public IReadOnlyList<(string Kind, string Key, string Title)> Pending()
    {
        // Songs are listed before plans, and a missing title falls back to the key.
        var list = new List<(string, string, string)>();
        foreach (var kv in Songs.Where(k => k.Value.PendingUpload))
            list.Add(("Lied", kv.Key, kv.Value.Title ?? kv.Key));
        foreach (var kv in Plans.Where(k => k.Value.PendingUpload))
            list.Add(("Ablaufplan", kv.Key, kv.Value.Title ?? kv.Key));
        return list;
    }

    public int PendingCount => Songs.Count(k => k.Value.PendingUpload) + Plans.Count(k => k.Value.PendingUpload);

    /// <summary>
    /// Clears the pending flag and stamps the sync time in Unix milliseconds; localStamp is 0
    /// unless given, and save false lets several marks share one later Save call.
    /// </summary>
    public void MarkSynced(bool isPlan, string key, long rev, string? title, long localStamp = 0, bool save = true)
    {
        var s = isPlan ? GetPlan(key) : GetSong(key);
        s.Rev = rev;
        s.SyncedUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        s.LocalStamp = localStamp;
        s.PendingUpload = false;
        if (!string.IsNullOrWhiteSpace(title)) s.Title = title;
        if (save) Save();
    }
}
