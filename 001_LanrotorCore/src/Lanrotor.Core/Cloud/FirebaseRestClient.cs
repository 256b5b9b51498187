/*
 * Reads and writes a profile plus song and plan documents in a JSON REST tree under
 * lanrotor/<dbId>, building every URL through Url and passing each dbId and key through SafeKey.
 * GetAsync and PutAsync carry all JSON traffic. Reads turn a failed status or an absent node into
 * default, while writes throw on failure. Each song or plan write is followed by a small entry
 * under songindex or planindex. The bulk meta and plan-list reads use that flat index and fall
 * back to the full songs or plans node only when the index is missing or empty. Deleting a plan
 * removes its document and then writes a deleted index entry in its place.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Lanrotor.Core.Cloud;

/// <summary>Firebase Realtime Database REST client. dbId = the node under lanrotor/.</summary>
public sealed class FirebaseRestClient : ICloudClient
{
    /// <summary>
    /// Default service root, used when LANROTOR_CLOUD_URL is unset or empty.
    /// </summary>
    private const string BaseUrl = "https://songbook-sync.firebasedatabase.example";
    // LANROTOR_CLOUD_URL (e.g. http://127.0.0.1:5098) points the client at a server on this machine.
    private readonly string _baseUrl = Environment.GetEnvironmentVariable("LANROTOR_CLOUD_URL") is { Length: > 0 } url ? url : BaseUrl;
    private readonly HttpClient _http;

    public FirebaseRestClient(HttpClient? http = null)
    {
        // Only a client created here gets the 60-second timeout; a passed-in client keeps its own
        // settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    // Build the URL as BaseUrl/<seg1>/<seg2>/<file>.json.
    private string Url(params string[] segments) =>
        $"{_baseUrl.TrimEnd('/')}/{string.Join('/', segments)}.json";
    /// <summary>
    /// No naming policy is set, so JSON property names equal the C# names; the "Meta" path segment
    /// in the meta reads relies on that.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    // Firebase RTDB keys cannot contain . $ # [ ] /;
    // replace them with an underscore so arbitrary ids are safe keys.
    public static string SafeKey(string key)
    {
        // Replacement is one-for-one and keeps the length, e.g. "v1.2/a" becomes "v1_2_a"; "a.b"
        // and "a_b" therefore map to the same key.
        var sb = new StringBuilder(key.Length);
        foreach (var ch in key)
            sb.Append(ch is '.' or '$' or '#' or '[' or ']' or '/' ? '_' : ch);
        return sb.ToString();
    }

    public async Task<bool> IsReachableAsync(CancellationToken ct = default)
    {
        try
        {
            // The linked source ends the probe after six seconds or when the caller's token
            // cancels, whichever comes first, independent of the client timeout; the catch turns
            // that cancellation or any other exception into false.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(6));
            // Only the status of this fixed child path matters; the body is never read.
            using var res = await _http.GetAsync(Url("lanrotor", "__ping"), cts.Token);
            // RTDB up: 200 (or 401/403 if locked down) both prove the host is reachable.
            return res.IsSuccessStatusCode
                || res.StatusCode == HttpStatusCode.Unauthorized
                || res.StatusCode == HttpStatusCode.Forbidden;
        }
        catch { return false; }
    }

    private async Task<T?> GetAsync<T>(string url, CancellationToken ct)
    {
        using var res = await _http.GetAsync(url, ct);
        // A failed status, an empty body or the literal null returned for an absent node all give
        // default, so callers cannot tell a missing node from a failed request; malformed JSON
        // still throws.
        if (!res.IsSuccessStatusCode) return default;
        var body = await res.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(body) || body == "null") return default;
        return JsonSerializer.Deserialize<T>(body, Json);
    }

    private async Task PutAsync<T>(string url, T value, CancellationToken ct)
    {
        // PUT replaces the whole node at the URL; a non-success status throws
        // HttpRequestException.
        using var content = new StringContent(JsonSerializer.Serialize(value, Json), Encoding.UTF8, "application/json");
        using var res = await _http.PutAsync(url, content, ct);
        res.EnsureSuccessStatusCode();
    }

    public Task<CloudProfile?> GetProfileAsync(string dbId, CancellationToken ct = default)
        => GetAsync<CloudProfile>(Url("lanrotor", SafeKey(dbId), "profile"), ct);

    public Task PutProfileAsync(CloudProfile profile, CancellationToken ct = default)
        => PutAsync(Url("lanrotor", SafeKey(profile.DbId), "profile"), profile, ct);

    public Task<CloudMeta?> GetSongMetaAsync(string dbId, string key, CancellationToken ct = default)
        => GetAsync<CloudMeta>(Url("lanrotor", SafeKey(dbId), "songs", SafeKey(key), "Meta"), ct);
    public Task<CloudSong?> GetSongAsync(string dbId, string key, CancellationToken ct = default)
        => GetAsync<CloudSong>(Url("lanrotor", SafeKey(dbId), "songs", SafeKey(key)), ct);
    // Writes the song doc AND its flat songindex/<key> entry, in that order.
    public async Task PutSongAsync(string dbId, CloudSong song, CancellationToken ct = default)
    {
        // The same escaped key names both the document and its index entry, so the meta maps are
        // keyed by escaped keys, not by the original song Key.
        var key = SafeKey(song.Key);
        // Document first, then index; if the index PUT throws, the document stays written without
        // a matching index entry.
        await PutAsync(Url("lanrotor", SafeKey(dbId), "songs", key), song, ct);
        await PutAsync(Url("lanrotor", SafeKey(dbId), "songindex", key), new CloudIndexEntry
        {
            UpdatedUtc = song.Meta.UpdatedUtc, Rev = song.Meta.Rev, Deleted = song.Meta.Deleted,
            Title = song.Title,
        }, ct);
    }

    public async Task<IReadOnlyDictionary<string, CloudMeta>> GetAllSongMetaAsync(string dbId, CancellationToken ct = default)
    {
        // Lightweight flat index first.
        var index = await GetAsync<Dictionary<string, CloudIndexEntry>>(
            Url("lanrotor", SafeKey(dbId), "songindex"), ct);
        // Any non-empty index is trusted even if it lists fewer entries than the songs node; a
        // null entry reads as zero timestamps and not deleted.
        if (index is { Count: > 0 })
            return index.ToDictionary(kv => kv.Key, kv => new CloudMeta
            {
                UpdatedUtc = kv.Value?.UpdatedUtc ?? 0,
                Rev = kv.Value?.Rev ?? 0,
                Deleted = kv.Value?.Deleted ?? false,
            });

        // Fallback when no index exists yet: read the full songs node.
        var allSongs = await GetAsync<Dictionary<string, CloudSong>>(Url("lanrotor", SafeKey(dbId), "songs"), ct);
        // A missing songs node or a failed read gives an empty map rather than null.
        if (allSongs is null) return new Dictionary<string, CloudMeta>();
        // Songs stored without Meta get a default CloudMeta.
        return allSongs.ToDictionary(kv => kv.Key, kv => kv.Value?.Meta ?? new CloudMeta());
    }

    // ---- plans: parallel to songs; planindex/<key> mirrors songindex/<key>. ----

    public Task<CloudMeta?> GetPlanMetaAsync(string dbId, string key, CancellationToken ct = default)
        => GetAsync<CloudMeta>(Url("lanrotor", SafeKey(dbId), "plans", SafeKey(key), "Meta"), ct);
    public Task<CloudPlan?> GetPlanAsync(string dbId, string key, CancellationToken ct = default)
        => GetAsync<CloudPlan>(Url("lanrotor", SafeKey(dbId), "plans", SafeKey(key)), ct);
    public async Task PutPlanAsync(string dbId, CloudPlan plan, CancellationToken ct = default)
    {
        // Same escaped-key and write-order rules as PutSongAsync, with the plan Name stored as the
        // index title.
        var key = SafeKey(plan.Key);
        await PutAsync(Url("lanrotor", SafeKey(dbId), "plans", key), plan, ct);
        await PutAsync(Url("lanrotor", SafeKey(dbId), "planindex", key), new CloudIndexEntry
        {
            UpdatedUtc = plan.Meta.UpdatedUtc, Rev = plan.Meta.Rev, Deleted = plan.Meta.Deleted,
            Title = plan.Name,
        }, ct);
    }

    /// <summary>
    /// Shared by GetAllPlanMetaAsync and ListPlansAsync.
    /// </summary>
    private async Task<Dictionary<string, CloudIndexEntry>?> PlanIndexAsync(string dbId, CancellationToken ct)
        => await GetAsync<Dictionary<string, CloudIndexEntry>>(Url("lanrotor", SafeKey(dbId), "planindex"), ct);
    public async Task<IReadOnlyDictionary<string, CloudMeta>> GetAllPlanMetaAsync(string dbId, CancellationToken ct = default)
    {
        var index = await PlanIndexAsync(dbId, ct);
        if (index is { Count: > 0 })
            return index.ToDictionary(kv => kv.Key, kv => new CloudMeta
            {
                UpdatedUtc = kv.Value?.UpdatedUtc ?? 0,
                Rev = kv.Value?.Rev ?? 0,
                Deleted = kv.Value?.Deleted ?? false,
            });

        // Fallback when no index exists yet — same as GetAllSongMetaAsync.
        var all = await GetAsync<Dictionary<string, CloudPlan>>(Url("lanrotor", SafeKey(dbId), "plans"), ct);
        if (all is null) return new Dictionary<string, CloudMeta>();
        return all.ToDictionary(kv => kv.Key, kv => kv.Value?.Meta ?? new CloudMeta());
    }
    public async Task<IReadOnlyList<CloudPlan>> ListPlansAsync(string dbId, CancellationToken ct = default)
    {
        var index = await PlanIndexAsync(dbId, ct);
        // Index path: entries that are null or deleted are dropped, Name falls back to the key
        // when no title was stored, and the newest UpdatedUtc comes first.
        if (index is { Count: > 0 })
            return index.Where(kv => kv.Value is { Deleted: false })
                        .Select(kv => new CloudPlan
                        {   // minimal summary — Key/Name/Meta only, no setlist payload
                            Key = kv.Key, Name = kv.Value.Title ?? kv.Key,
                            Meta = new CloudMeta { UpdatedUtc = kv.Value.UpdatedUtc, Rev = kv.Value.Rev },
                        })
                        .OrderByDescending(p => p.Meta.UpdatedUtc).ToList();

        var all = await GetAsync<Dictionary<string, CloudPlan>>(Url("lanrotor", SafeKey(dbId), "plans"), ct);
        if (all is null) return [];
        var list = new List<CloudPlan>();
        foreach (var (key, plan) in all)
            if (plan is not null && plan.Meta?.Deleted != true)
            {
                // Fallback path: objects read from the full plans node are changed in place,
                // taking Key from the node name and losing Payload, so both paths return the same
                // summary shape.
                plan.Key = key; plan.Payload = null;   // summary only
                list.Add(plan);
            }
        // Plans without Meta sort as if updated at time zero.
        return list.OrderByDescending(p => p.Meta?.UpdatedUtc ?? 0).ToList();
    }
    public async Task DeletePlanAsync(string dbId, string key, CancellationToken ct = default)
    {
        // One escaped key serves both the DELETE and the tombstone.
        var k = SafeKey(key);
        using var res = await _http.DeleteAsync(Url("lanrotor", SafeKey(dbId), "plans", k), ct);
        // A failed DELETE throws before the tombstone is written; on success the index entry is
        // overwritten with Deleted true and the current Unix milliseconds as both UpdatedUtc and
        // Rev.
        res.EnsureSuccessStatusCode();
        // planindex tombstone.
        await PutAsync(Url("lanrotor", SafeKey(dbId), "planindex", k), new CloudIndexEntry
        {
            UpdatedUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Rev = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Deleted = true, Title = null,
        }, ct);
    }
}
