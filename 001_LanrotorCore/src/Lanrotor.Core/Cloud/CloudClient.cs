/*
 * Contracts for a shared cloud store of profiles, songs and plans, each addressed by a database
 * id, plus a separate file store and the enums for plan sync state and conflict choices. Songs and
 * plans each offer a small meta read, single or for all keys, next to the full read, so meta can
 * be compared before content is fetched. CloudConfig holds fixed connection constants;
 * RecommendedRules denies reading and writing at the top and under the "lanrotor" node and allows
 * both only beneath each database-id child.
 */
namespace Lanrotor.Core.Cloud;

/// <summary>
/// Zugriff auf den Cloud-Bestand (Firebase Realtime-Datenbank).
/// </summary>
public interface ICloudClient
{
    Task<bool> IsReachableAsync(CancellationToken ct = default);

    Task<CloudProfile?> GetProfileAsync(string dbId, CancellationToken ct = default);
    Task PutProfileAsync(CloudProfile profile, CancellationToken ct = default);

    /// <summary>
    /// Meta for one song key, readable without loading the whole song.
    /// </summary>
    Task<CloudMeta?> GetSongMetaAsync(string dbId, string key, CancellationToken ct = default);
    Task<CloudSong?> GetSongAsync(string dbId, string key, CancellationToken ct = default);
    Task PutSongAsync(string dbId, CloudSong song, CancellationToken ct = default);
    /// <summary>
    /// Meta for all songs of one database, keyed by song key.
    /// </summary>
    Task<IReadOnlyDictionary<string, CloudMeta>> GetAllSongMetaAsync(string dbId, CancellationToken ct = default);

    Task<CloudMeta?> GetPlanMetaAsync(string dbId, string key, CancellationToken ct = default);
    Task<CloudPlan?> GetPlanAsync(string dbId, string key, CancellationToken ct = default);
    Task PutPlanAsync(string dbId, CloudPlan plan, CancellationToken ct = default);
    /// <summary>
    /// Plan counterpart of GetAllSongMetaAsync; ListPlansAsync below returns full plans instead.
    /// </summary>
    Task<IReadOnlyDictionary<string, CloudMeta>> GetAllPlanMetaAsync(string dbId, CancellationToken ct = default);
    /// <summary>Vollständige Plan-Inhalte.</summary>
    Task<IReadOnlyList<CloudPlan>> ListPlansAsync(string dbId, CancellationToken ct = default);
    Task DeletePlanAsync(string dbId, string key, CancellationToken ct = default);
}

/// <summary>Datei-Speicher der Liedfolien.</summary>
public interface IStorageClient
{
    Task<string> UploadAsync(string dbId, byte[] data, string mime, string suggestedName, CancellationToken ct = default);
    Task<string> UploadInFolderAsync(string dbId, string folder, byte[] data, string contentType, string extension, CancellationToken ct = default);
    /// <summary>
    /// Yields null rather than bytes when nothing is returned for the path.
    /// </summary>
    Task<byte[]?> DownloadAsync(string path, CancellationToken ct = default);
    /// <summary>Löscht eine Datei.</summary>
    Task<bool> DeleteAsync(string path, CancellationToken ct = default);
}

public enum CloudPlanState { Current, UpdateAvailable, Loading, Conflict, Offline, Error, RemotelyDeleted }

public enum ConflictChoice { Cancel, TakeCloud, KeepLocal, CloudAsCopy }

/// <summary>
/// Verbindungsdaten der gemeinsamen Cloud-Datenbank — ohne Anmeldung.
/// </summary>
public static class CloudConfig
{
    public const string DatabaseUrl = "https://songdb-demo.example";
    public const string StorageBucket = "songdb-demo.example";
    public const string ProjectId = "songdb-demo";
    /// <summary>
    /// Must match the "lanrotor" node named in RecommendedRules, or the recommended rules would not
    /// cover the data.
    /// </summary>
    public const string Root = "lanrotor";

    /// <summary>
    /// Empfohlener Regelsatz der Realtime-Datenbank: Zugriff nur unterhalb
    /// einer Datenbank-Kennung.
    /// </summary>
    public const string RecommendedRules = "{\n  \"rules\": {\n    \".read\": false,\n    \".write\": false,\n    \"lanrotor\": {\n      \".read\": false,\n      \".write\": false,\n      \"$dbId\": {\n        \".read\": true,\n        \".write\": true\n      }\n    }\n  }\n}";
}
