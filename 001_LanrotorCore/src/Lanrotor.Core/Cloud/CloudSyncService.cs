/*
 * Keeps a local song collection and its service plans in step with a shared online database,
 * deciding for each record whether to upload, download, delete or leave it alone. Every decision
 * compares three values: the record's ModifiedAt converted to Unix milliseconds, the remote
 * revision taken from its metadata, and the per-key bookkeeping in the state store (last known
 * Rev, last synced LocalStamp and the PendingUpload flag). Songs are keyed by their identity key
 * and plans by their CloudKey, and both keys go through SafeKey before they are used as database
 * or state keys. SyncAllAsync handles all songs and then all plans, and only one run can be active
 * at a time. The other public methods each handle a single song or plan.
 */
using System.Text.Json;
using Lanrotor.Core.Backup;
using Lanrotor.Core.Plans;
using Lanrotor.Core.Repositories;
using Lanrotor.Domain;

namespace Lanrotor.Core.Cloud;

/// <summary>
/// Synchronisiert die lokale Liedersammlung mit der geteilten Online-Datenbank.
/// Prinzip: Es gewinnt jeweils die neuere Version (ModifiedAt) – Löschungen sind Grabsteine.
/// </summary>
public sealed class CloudSyncService
{
    private readonly ICloudClient _client;
    private readonly CloudConnectionService _conn;
    private readonly ISongRepository _repo;
    /// <summary>
    /// Bookkeeping shared by every method here, keyed by the cloud key. Uploads and downloads
    /// record the remote Rev and the local stamp through MarkSynced, and all newer-than checks read
    /// them back through GetSong or GetPlan. The first MarkSynced argument is false for songs and
    /// true for plans.
    /// </summary>
    private readonly CloudStateStore _state;
    /// <summary>
    /// Plan operations that read or write local plans return early unless both _plans and _storage
    /// are set. UnpublishPlanAsync and DeleteSharedPlanAsync need only _plans.
    /// </summary>
    private readonly IPlanRepository? _plans;
    private readonly IStorageClient? _storage;
    /// <summary>
    /// Passed unchanged to the plan codec, so each of these may stay null.
    /// </summary>
    private readonly ImageCache? _images;
    private readonly IPresentationBlobStore? _presentations;
    /// <summary>
    /// Capacity one, taken with WaitAsync(0) in SyncAllAsync. A second concurrent full sync does
    /// not wait but returns its "already running" report at once. No other method takes this gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CloudSyncService(ICloudClient client, CloudConnectionService conn, ISongRepository repo,
        CloudStateStore state, IPlanRepository? plans = null, IStorageClient? storage = null,
        ImageCache? images = null, IPresentationBlobStore? presentations = null)
    {
        _client = client; _conn = conn; _repo = repo; _state = state;
        _plans = plans; _storage = storage; _images = images; _presentations = presentations;
    }

    public bool IsConnected => _conn.IsConnected;
    public int PendingCount => _state.PendingCount;

    /// <summary>Die vorgemerkten, noch nicht hochgeladenen Änderungen.</summary>
    public IReadOnlyList<(string, string, string)> Pending() => _state.Pending();

    /// <summary>
    /// One options instance is used for every serialize and deserialize call in this class, so
    /// payloads are written and read with identical settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>Aktuelle Zeit in Unix-Millisekunden.</summary>
    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Songs are matched across devices by this key alone. Two local songs with the same identity
    /// collapse into one entry in IndexByKey.
    /// </summary>
    public static string KeyOf(Song song) => FirebaseRestClient.SafeKey(SongIdentity.Key(song));

    /// <summary>Markiert ein gerade lokal geändertes Lied als ausstehend.</summary>
    public void MarkSongChanged(Song song) => _state.MarkSongPending(KeyOf(song), song.Title);

    /// <summary>
    /// Prüft (leichtgewichtig) ob im Online-Stand etwas Neueres zu diesem Lied steht und holt es dann komplett.
    /// Läuft keine Internetverbindung oder die Datenbank ist nicht erreichbar, wird still nichts getan.
    /// </summary>
    public async Task<CloudSong?> CheckForNewerAsync(Song song, CancellationToken ct = default)
    {
        // Returns null both when there is nothing newer and on any error, so a caller cannot tell
        // "offline" from "up to date". Both SyncAllAsync's state and this check rely on
        // _conn.Current being set whenever IsConnected is true.
        if (!IsConnected) return null;
        string dbId = _conn.Current!.DbId;
        string key = KeyOf(song);
        try
        {
            var meta = await _client.GetSongMetaAsync(dbId, key, ct);
            if (meta is null || meta.Deleted) return null;
            var st = _state.GetSong(key);
            // Example: stored Rev 1000, online UpdatedUtc 1500, and no pending upload: the full
            // song is fetched. With UpdatedUtc 1000 or with PendingUpload set, null is returned
            // and the local edit wins until it is uploaded.
            if (meta.UpdatedUtc <= st.Rev) return null;                                  // Online nicht neuer
            if (st.PendingUpload) return null;                                           // lokale Änderung wartet noch auf den Upload
            return await _client.GetSongAsync(dbId, key, ct);
        }
        catch { return null; }
    }

    /// <summary>Übernimmt das heruntergeladene Online-Lied in die lokale Sammlung.</summary>
    public async Task<bool> ApplyCloudSongAsync(CloudSong cloud, CancellationToken ct = default)
    {
        // Deserializes the payload into a SongDto and updates the matching local song, or adds a
        // new one if none matches. It returns false only for an empty or unreadable payload.
        // Repository errors propagate to the caller.
        if (string.IsNullOrWhiteSpace(cloud.Payload)) return false;
        SongDto? dto;
        try { dto = JsonSerializer.Deserialize<SongDto>(cloud.Payload, Json); }
        catch { return false; }
        if (dto is null) return false;

        // Older payloads without an Identity fall back to rebuilding it from the CCLI number, song
        // number, songbook and title, so they still find their local counterpart.
        string identity = string.IsNullOrWhiteSpace(dto.Identity)
            ? SongIdentity.Key(dto.CcliNumber, dto.SongNumber, dto.Songbook, dto.Title) : dto.Identity;
        var existing = await _repo.FindByIdentityAsync(identity, ct);
        Song stored;
        if (existing is null)
        {
            stored = new Song();
            BackupModels.ApplyDtoTo(stored, dto);
            await _repo.AddAsync(stored, ct);
        }
        else
        {
            stored = existing;
            BackupModels.ApplyDtoTo(stored, dto);
            await _repo.UpdateAsync(stored, ct);
        }
        // Records the remote revision together with the stored song's stamp after the DTO was
        // applied. The next sync then sees localStamp equal to LocalStamp and does not upload the
        // download straight back. The state is written under cloud.Key, not under a key recomputed
        // from the stored song.
        _state.MarkSynced(false, cloud.Key, RevOf(cloud.Meta), dto.Title, StampOf(stored), true);
        return true;
    }

    /// <summary>
    /// SpecifyKind relabels ModifiedAt as UTC without converting it, so the stored value is taken
    /// as UTC whatever its Kind. Example: 1970-01-01 00:00:01 gives 1000.
    /// </summary>
    private static long StampOf(Song song)
        => new DateTimeOffset(DateTime.SpecifyKind(song.ModifiedAt, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>
    /// Ordnet lokale Lieder nach ihrem Schlüssel und zählt doppelte Liednummern (derselbe Identitäts-Key mehrfach vorhanden).
    /// Bei Doppelten gewinnt die neuere Version.
    /// </summary>
    private static Dictionary<string, Song> IndexByKey(IEnumerable<Song> songs, out int duplicates)
    {
        // Ordinal comparison, so keys that differ only in case stay separate.
        var dict = new Dictionary<string, Song>(StringComparer.Ordinal);
        duplicates = 0;
        foreach (var s in songs)
        {
            var k = KeyOf(s);
            if (dict.TryGetValue(k, out var existing))
            {
                // Each extra occurrence counts once. Three songs with one key give duplicates = 2,
                // and only the one with the latest ModifiedAt is kept. On equal stamps the first
                // one seen stays.
                duplicates++;
                if (s.ModifiedAt <= existing.ModifiedAt) continue; // neuere Version gewinnt
            }
            dict[k] = s;
        }
        return dict;
    }

    /// <summary>Zählt die Lieder im geteilten Online-Bestand – leichtgewichtiger als ein voller Abgleich.</summary>
    public async Task<int> CountCloudSongsAsync(CancellationToken ct = default)
    {
        if (!IsConnected) return 0;
        // Tombstoned entries are excluded. A failed request also returns 0, the same as when not
        // connected.
        try { return (await _client.GetAllSongMetaAsync(_conn.Current!.DbId, ct)).Values.Count(m => !m.Deleted); }
        catch { return 0; }
    }

    /// <summary>Lädt ein Lied hoch und merkt sich den hochgeladenen Stand.</summary>
    private async Task<bool> PushSongAsync(string dbId, Song song, CancellationToken ct)
    {
        string key = KeyOf(song);
        long now = NowMs();
        // The payload is the backup DTO as JSON, the same form ApplyCloudSongAsync reads back.
        string payload = JsonSerializer.Serialize(BackupModels.ToDto(song), Json);
        // The current time serves as both UpdatedUtc and Rev for a song upload, so song revisions
        // follow the uploading device's clock.
        var cloud = new CloudSong
        {
            Key = key,
            Title = song.Title,
            Payload = payload,
            Meta = new CloudMeta { UpdatedUtc = now, Rev = now, Deleted = false, Device = _conn.Current?.DeviceId },
        };
        await _client.PutSongAsync(dbId, cloud, ct);
        // The upload time becomes the stored Rev. If PutSongAsync throws, this line is skipped and
        // the state is left as it was. The method never returns false; failure surfaces only as an
        // exception.
        _state.MarkSynced(false, key, now, song.Title, StampOf(song), true);
        return true;
    }

    /// <summary>
    /// Vollständiger, bidirektionaler Abgleich (immer nur ein Lauf gleichzeitig).
    /// </summary>
    public async Task<SyncReport> SyncAllAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Checked before the gate, so this early return needs no Release. Every return after the
        // gate is inside the try, and the finally releases it.
        if (!IsConnected) return new SyncReport(0, 0, 0, "Nicht mit einer Online-Datenbank verbunden.");
        if (!await _gate.WaitAsync(0, ct)) return new SyncReport(0, 0, 0, "Es läuft bereits ein Abgleich.");
        try
        {
            // Unreachable network ends the run before any local or remote reads. Pending marks
            // stay as they are.
            if (!await _client.IsReachableAsync(ct)) return new SyncReport(0, 0, 0, $"Keine Internetverbindung – {PendingCount} Änderung(en) bleiben vorgemerkt.");
            string dbId = _conn.Current!.DbId;
            int up = 0, down = 0, fail = 0;

            var locals = await _repo.GetAllAsync(ct);
            // Duplicates are merged first, so each key is decided once against its newest local
            // copy.
            var byKey = IndexByKey(locals, out int duplicates); // doppelte Liednummern lokal werden zusammengezogen

            IReadOnlyDictionary<string, CloudMeta> metas;
            // Without the remote metadata list no per-key decision is possible, so the whole run
            // reports one failure.
            try { metas = await _client.GetAllSongMetaAsync(dbId, ct); }
            catch (Exception ex) { return new SyncReport(0, 0, 1, "Abgleich fehlgeschlagen: " + ex.Message); }

            // Vereinigungsmenge der Schlüssel
            var allKeys = new HashSet<string>(byKey.Keys, StringComparer.Ordinal);
            // The union covers songs that exist only locally, only online, or in both places.
            foreach (var k in metas.Keys) allKeys.Add(k);
            int total = allKeys.Count, done = 0;

            foreach (var key in allKeys)
            {
                ct.ThrowIfCancellationRequested();
                done++;
                byKey.TryGetValue(key, out var local);
                metas.TryGetValue(key, out var remote);
                // A tombstone counts as absent. A song still present locally then takes the upload
                // branch below and is created online again.
                if (remote is { Deleted: true }) remote = null;   // gelöscht wird als nicht vorhanden behandelt

                // Per-song state keyed by the same key as byKey and metas. It supplies the title
                // shown while downloading a song that has no local copy.
                var st = _state.GetSong(key);
                if (local is null)
                {
                    if (remote is not null)
                    {
                        progress?.Report($"({done}/{total}) Herunterladen: {st.Title ?? key}");
                        try
                        {
                            var cloud = await _client.GetSongAsync(dbId, key, ct);
                            // A download counts only when the payload could be applied. Any
                            // exception, including a cancellation raised inside the call, is
                            // counted as a failure; the cancellation check at the top of the loop
                            // then ends the run.
                            if (cloud is not null && await ApplyCloudSongAsync(cloud, ct)) down++;
                        }
                        catch { fail++; }
                    }
                    // Reached both after a download attempt and when the key exists only as a
                    // tombstone online.
                    continue; // lokal nie vorhanden und online weg → nichts zu tun
                }

                // lokal vorhanden, remote nicht → neu anlegen
                long localStamp = StampOf(local);
                // Local counts as newer if an edit was explicitly marked pending or if ModifiedAt
                // moved past the stamp recorded at the last sync.
                bool localNewer = st.PendingUpload || localStamp > st.LocalStamp;
                // Remote counts as newer only if its UpdatedUtc passed the Rev recorded at the
                // last upload or download.
                bool remoteNewer = remote is not null && remote.UpdatedUtc > st.Rev;

                // A local song with no live remote record is uploaded without comparing stamps.
                if (remote is null)
                {
                    progress?.Report($"({done}/{total}) Hochladen: {local.Title}");
                    try { await PushSongAsync(dbId, local, ct); up++; }
                    catch { fail++; }
                    continue;
                }

                if (localNewer || remoteNewer)
                {
                    // When both sides changed, the newer timestamp wins and ties go to local.
                    // Example: LocalStamp 2000, Rev 1000, local 2500, remote 1800: both are newer
                    // and 2500 ≥ 1800, so upload. With remote 3000 the song is downloaded instead.
                    // If neither side is newer, nothing happens.
                    bool preferLocal = localNewer && (!remoteNewer || localStamp >= remote.UpdatedUtc);
                    try
                    {
                        if (preferLocal)
                        {
                            progress?.Report($"({done}/{total}) Hochladen: {local.Title}");
                            await PushSongAsync(dbId, local, ct);
                            up++;
                        }
                        else
                        {
                            progress?.Report($"({done}/{total}) Übernehmen: {local.Title}");
                            var cloud = await _client.GetSongAsync(dbId, key, ct);
                            if (cloud is not null && await ApplyCloudSongAsync(cloud, ct)) down++;
                        }
                    }
                    catch { fail++; }
                }
            }

            // ---- Ablaufpläne mitsynchronisieren (nur wenn vorhanden) ----
            var (pUp, pDown, pFail) = await SyncPlansAsync(dbId, progress, ct);
            // Plan counts are folded into the song totals; the summary then mentions the plan
            // share separately.
            up += pUp; down += pDown; fail += pFail;

            // Example: 5 up, 2 down, of which 1 was a plan, no failures, 3 duplicates: "Abgleich
            // abgeschlossen: 5 hochgeladen, 2 übernommen (davon 1 Ablaufplan/-pläne) · 3 doppelte
            // Liednummer(n) übersprungen."
            string summary = $"Abgleich abgeschlossen: {up} hochgeladen, {down} übernommen"
                           + (pUp + pDown > 0 ? $" (davon {pUp + pDown} Ablaufplan/-pläne)" : "")
                           + (fail > 0 ? $", {fail} fehlgeschlagen" : "")
                           + (duplicates > 0 ? $" · {duplicates} doppelte Liednummer(n) übersprungen" : "") + ".";
            return new SyncReport(up, down, fail, summary);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Stempelzeit eines Plans (Umwandlung von DateTime → Unix-ms).</summary>
    private static long StampOf(ServicePlan plan)
        => new DateTimeOffset(DateTime.SpecifyKind(plan.ModifiedAt, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>Markiert einen lokal geänderten Plan als ausstehend; vergibt bei Bedarf einen Cloud-Schlüssel.</summary>
    public void MarkPlanChanged(ServicePlan plan)
    {
        // The new key is set only on the object. Nothing here saves the plan, so the caller must
        // persist it for the key to survive.
        if (string.IsNullOrWhiteSpace(plan.CloudKey)) plan.CloudKey = PlanKey.New();
        _state.MarkPlanPending(plan.CloudKey, plan.Name);
    }

    private async Task PushPlanAsync(string dbId, ServicePlan plan, CancellationToken ct)
    {
        // Returns silently when plan support is absent. Callers such as SyncPlansAsync still count
        // that as an upload.
        if (_plans is null || _storage is null) return;
        // A plan without a key gets one and is saved before encoding, so the stored plan and the
        // uploaded record share the same key.
        if (string.IsNullOrWhiteSpace(plan.CloudKey))
        {
            plan.CloudKey = PlanKey.New();
            await _plans.SaveAsync(plan, ct);
        }
        string key = FirebaseRestClient.SafeKey(plan.CloudKey);
        // The payload is built from the plan, the song repository and the storage client, with the
        // optional presentation store passed on.
        var payload = await CloudPlanCodec.ToCloudAsync(plan, _repo, _storage, dbId, ct, _presentations);
        // Die Revision steigt garantiert aufwärts – selbst bei Geräten mit abweichender Uhrzeit –
        // und respektiert den auf dem Server gespeicherten (ggf. höheren) Stand.
        long remoteRev = 0;
        try { remoteRev = RevOf(await _client.GetPlanMetaAsync(dbId, key, ct)); } catch { /* nicht erreichbar */ }
        // Example: local clock 5000, server Rev 7000, state Rev 6000 gives rev = max(5000, 7001,
        // 6001) = 7001. If reading the server meta failed, remoteRev stays 0 and only the clock
        // and the state Rev matter.
        long rev = Math.Max(NowMs(), Math.Max(remoteRev + 1, _state.GetPlan(key).Rev + 1));
        var cloud = new CloudPlan
        {
            Key = key,
            Name = plan.Name,
            Payload = JsonSerializer.Serialize(payload, Json),
            Meta = new CloudMeta { UpdatedUtc = rev, Rev = rev, Deleted = false, Device = _conn.Current?.DeviceId },
        };
        await _client.PutPlanAsync(dbId, cloud, ct);
        // The state records the new rev before the read-back check. A later verification failure
        // therefore leaves the plan recorded as synced.
        _state.MarkSynced(true, cloud.Key, rev, plan.Name, StampOf(plan), true);

        // Endkontrolle: der geschriebene Plan muss (nach bis zu 4 Leseversuchen) mit der neuen Revision lesbar sein
        // und alle Einträge sowie alle Bilder enthalten – sonst bekommt der Nutzer eine ehrliche Fehlmeldung.
        try
        {
            CloudPlan? check = null;
            CloudMeta? checkMeta = null;
            // Up to four read-backs, with 500 ms waits between them but not after the last one.
            // The loop stops early once both the full record and the separate meta show at least
            // rev.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                check = await _client.GetPlanAsync(dbId, key, ct);
                checkMeta = await _client.GetPlanMetaAsync(dbId, key, ct);
                // RevOf takes the larger of UpdatedUtc and Rev, and returns 0 for null. Example: a
                // meta with UpdatedUtc 1500 and Rev 0 yields 1500.
                if (check is not null && RevOf(check.Meta) >= rev && RevOf(checkMeta) >= rev) break;
                if (attempt < 3) await Task.Delay(500, ct);
            }
            // A missing record or an older revision after all attempts is reported as an
            // InvalidDataException, which is rethrown below.
            if (check is null || RevOf(check.Meta) < rev)
                throw new InvalidDataException("Der geschriebene Ablaufplan konnte nicht bestätigt werden.");
            // The content check runs only when the server holds exactly this write. A higher
            // revision means another device wrote afterwards, and its content is not compared.
            if (RevOf(check.Meta) == rev)
            {
                var onServer = JsonSerializer.Deserialize<CloudPlanPayload>(check.Payload ?? "", Json);
                int sent = payload.Entries.Count;
                // -1 marks an unreadable payload, and it never equals a real count. Even a plan
                // with zero entries then fails the check.
                int arrived = onServer?.Entries?.Count ?? -1;
                // Sowohl ALLE Positionen als auch die Gesamtzahl der Bilder müssen angekommen sein.
                int images = payload.Entries.Sum(x => x.Images?.Count ?? 0);
                int arrivedImages = onServer?.Entries?.Sum(x => x.Images?.Count ?? 0) ?? -1;
                // Example: 8 entries with 12 images sent, 8 entries with 10 images read back: the
                // exception reads "(8/8 Einträge, 10/12 Bilder)". Any other exception from the
                // verification, including a cancelled delay, is swallowed, and the push counts as
                // done.
                if (arrived != sent || arrivedImages != images)
                    throw new InvalidDataException($"Der Ablaufplan wurde unvollständig gespeichert ({arrived}/{sent} Einträge, {arrivedImages}/{images} Bilder).");
            }
        }
        catch (InvalidDataException) { throw; }
        catch { }
    }

    /// <summary>Übernimmt einen Online-Plan lokal; ein vorhandener Plan mit demselben Schlüssel wird ersetzt.</summary>
    private async Task<bool> ApplyCloudPlanAsync(CloudPlan cloud, CancellationToken ct)
    {
        // Returns false instead of throwing for a missing module or an empty or unreadable
        // payload. Codec and repository errors still propagate.
        if (_plans is null || _storage is null || string.IsNullOrWhiteSpace(cloud.Payload)) return false;
        CloudPlanPayload? payload;
        try { payload = JsonSerializer.Deserialize<CloudPlanPayload>(cloud.Payload, Json); }
        catch { return false; }
        if (payload is null) return false;

        var incoming = await CloudPlanCodec.FromCloudAsync(payload, cloud.Key, _repo, _storage, ct, _images, _presentations);
        // Matches by ordinal equality of the local CloudKey with cloud.Key, so a local key stored
        // in a form SafeKey would alter does not match.
        var existing = (await _plans.GetAllAsync(ct)).FirstOrDefault(p => string.Equals(p.CloudKey, cloud.Key, StringComparison.Ordinal));
        // Reusing the existing Id makes SaveAsync replace that plan instead of creating a second
        // copy.
        if (existing is not null) incoming.Id = existing.Id;
        var saved = await _plans.SaveAsync(incoming, ct);
        // The name and stamp come from the plan as saved, so the next comparison starts from what
        // the repository actually holds.
        _state.MarkSynced(true, cloud.Key, RevOf(cloud.Meta), saved.Name, StampOf(saved), true);
        return true;
    }

    /// <summary>Gleicht alle Ablaufpläne mit der Online-Datenbank ab. Wirkt erst, wenn das Ablaufplan-Modul aktiv ist.</summary>
    private async Task<(int Up, int Down, int Fail)> SyncPlansAsync(string dbId, IProgress<string>? progress, CancellationToken ct)
    {
        if (_plans is null || _storage is null) return (0, 0, 0);
        int up = 0, down = 0, fail = 0;

        var locals = await _plans.GetAllAsync(ct);
        var byKey = new Dictionary<string, ServicePlan>(StringComparer.Ordinal);
        // Only shared plans with a key take part. A later entry whose SafeKey collides overwrites
        // an earlier one.
        foreach (var p in locals)
            if (p.IsShared && !string.IsNullOrWhiteSpace(p.CloudKey)) byKey[FirebaseRestClient.SafeKey(p.CloudKey)] = p;   // nur freigegebene Pläne

        IReadOnlyDictionary<string, CloudMeta> metas;
        // A failed metadata request counts as one failure and skips all plans; the song results
        // stand.
        try { metas = await _client.GetAllPlanMetaAsync(dbId, ct); }
        catch { return (0, 0, 1); }

        var allKeys = new HashSet<string>(byKey.Keys, StringComparer.Ordinal);
        foreach (var k in metas.Keys) allKeys.Add(k);

        foreach (var key in allKeys)
        {
            ct.ThrowIfCancellationRequested();
            byKey.TryGetValue(key, out var plan);
            metas.TryGetValue(key, out var meta);
            // Unlike songs, a plan tombstone is acted on: the local copy is deleted rather than
            // re-uploaded.
            bool deleted = meta is { Deleted: true };
            if (deleted) meta = null;
            var st = _state.GetPlan(key);

            // The state entry is removed even when no local plan existed, so tombstones for
            // unknown plans are cleared and saved on every run.
            if (deleted)
            {
                // online gelöscht → lokal ebenfalls entfernen
                if (plan is not null)
                {
                    progress?.Report("Gelöschten Ablaufplan entfernen: " + plan.Name);
                    try { await _plans.DeleteAsync(plan.Id, ct); down++; }
                    catch { fail++; }
                }
                _state.Plans.Remove(key);
                _state.Save();
                continue;
            }

            // An online plan with no shared local counterpart is downloaded. Its state title is
            // shown if one is known.
            if (plan is null)
            {
                if (meta is not null)
                {
                    progress?.Report("Ablaufplan herunterladen: " + (st.Title ?? key));
                    try
                    {
                        var cloud = await _client.GetPlanAsync(dbId, key, ct);
                        if (cloud is not null && await ApplyCloudPlanAsync(cloud, ct)) down++;
                    }
                    catch { fail++; }
                }
                continue;
            }

            long localStamp = StampOf(plan);
            long remoteRev = RevOf(meta);
            // Uses the same newer-than rules as songs, but remoteNewer uses RevOf, while the
            // tie-break below uses UpdatedUtc.
            bool localNewer = st.PendingUpload || localStamp > st.LocalStamp;
            bool remoteNewer = meta is not null && remoteRev > st.Rev;

            if (meta is null)
            {
                // A positive stored Rev means this plan was uploaded or downloaded before. Its
                // missing remote record is therefore taken as an online deletion, and the local
                // plan is deleted. With Rev 0 it was never online and is uploaded.
                if (st.Rev > 0)
                {
                    // war bereits online, ist dort aber nicht mehr vorhanden → lokal entfernen
                    progress?.Report("Gelöschten Ablaufplan entfernen: " + plan.Name);
                    try { await _plans.DeleteAsync(plan.Id, ct); down++; }
                    catch { fail++; }
                    _state.Plans.Remove(key);
                    _state.Save();
                }
                else
                {
                    progress?.Report("Ablaufplan hochladen: " + plan.Name);
                    try { await PushPlanAsync(dbId, plan, ct); up++; }
                    catch { fail++; }
                }
            }
            else if (localNewer || remoteNewer)
            {
                // Example: LocalStamp 2000, Rev 1000, local 2500, remote UpdatedUtc 2400 and Rev
                // 3000: both are newer and 2500 ≥ 2400, so the plan is uploaded.
                bool preferLocal = localNewer && (!remoteNewer || localStamp >= meta.UpdatedUtc);
                try
                {
                    if (preferLocal)
                    {
                        progress?.Report("Ablaufplan hochladen: " + plan.Name);
                        await PushPlanAsync(dbId, plan, ct);
                        up++;
                    }
                    else
                    {
                        progress?.Report("Ablaufplan übernehmen: " + plan.Name);
                        var cloud = await _client.GetPlanAsync(dbId, key, ct);
                        if (cloud is not null && await ApplyCloudPlanAsync(cloud, ct)) down++;
                    }
                }
                catch { fail++; }
            }
        }
        return (up, down, fail);
    }

    /// <summary>
    /// Übernimmt einen bereits ausgehandelten Cloud-Plan. Der Aufrufer gibt <see cref="CloudPullResult.Remote"/>
    /// aus <see cref="PullPlanIfNewerAsync"/> weiter; so muss die Online-Datenbank nicht erneut befragt werden.
    /// </summary>
    public Task<bool> ApplyRemotePlanAsync(CloudPlan remote, CancellationToken ct = default)
        => ApplyCloudPlanAsync(remote, ct);

    /// <summary>
    /// Übernimmt einen Online-Ablaufplan als Kopie unter neuem lokalem Schlüssel. Dadurch wird weder ein lokaler
    /// Stand noch ein vorhandener Plan überschrieben.
    /// </summary>
    public async Task<ServicePlan?> ApplyRemotePlanAsCopyAsync(CloudPlan remote, CancellationToken ct = default)
    {
        // Returns null instead of throwing for a missing module or an empty or unreadable payload.
        if (_plans is null || _storage is null || string.IsNullOrWhiteSpace(remote.Payload)) return null;
        CloudPlanPayload? payload;
        try { payload = JsonSerializer.Deserialize<CloudPlanPayload>(remote.Payload, Json); }
        catch { return null; }
        if (payload is null) return null;

        // Decoding still uses the remote key. Id, sharing flag, key and name are then replaced, so
        // the copy cannot collide with the plan it came from.
        var copy = await CloudPlanCodec.FromCloudAsync(payload, remote.Key, _repo, _storage, ct, _images, _presentations);
        copy.Id = 0;
        copy.IsShared = false;
        // The existing keys are passed to PlanKey.New. The copy gets no state entry and is not
        // marked pending.
        copy.CloudKey = PlanKey.New((await _plans.GetAllAsync(ct)).Select(p => p.CloudKey));
        copy.Name += " (Cloud-Kopie)";
        return await _plans.SaveAsync(copy, ct);
    }

    /// <summary>Gleicht einen einzelnen veröffentlichten Ablaufplan mit der Online-Datenbank ab.</summary>
    public async Task<string> SyncPlanAsync(ServicePlan plan, CancellationToken ct = default)
    {
        // The checks run in order: module, connection, reachability, then key. Each returns a user
        // message instead of throwing.
        if (_plans is null || _storage is null) return "Abgleich nicht verfügbar.";
        if (!IsConnected) return "Nicht mit einer Online-Datenbank verbunden.";
        if (!await _client.IsReachableAsync(ct)) return "Keine Internetverbindung.";
        // Only a CloudKey is required here, not IsShared.
        if (string.IsNullOrWhiteSpace(plan.CloudKey)) return "Dieser Ablaufplan ist nicht freigegeben.";

        string dbId = _conn.Current!.DbId;
        string key = FirebaseRestClient.SafeKey(plan.CloudKey);
        var st = _state.GetPlan(key);
        // Not wrapped in try, so a request error propagates to the caller. PushPlanAsync errors,
        // including the read-back InvalidDataException, propagate the same way.
        var remote = await _client.GetPlanMetaAsync(dbId, key, ct);
        long localStamp = StampOf(plan);
        long remoteRev = RevOf(remote);
        bool localNewer = st.PendingUpload || localStamp > st.LocalStamp;
        bool remoteNewer = remote is not null && !remote.Deleted && remoteRev > st.Rev;

        // A tombstone is reported, not acted on: the local plan is neither deleted nor
        // re-uploaded.
        if (remote is not null && remote.Deleted) return "Dieser Ablaufplan wurde online entfernt.";
        // No remote record means a first upload, whatever the stored state says.
        if (remote is null) { await PushPlanAsync(dbId, plan, ct); return "Online angelegt: " + plan.Name; }
        if (!localNewer && !remoteNewer) return "Bereits aktuell: " + plan.Name;
        // Same tie-break as in the full sync: local wins when it is the only changed side or its
        // stamp is not older than the remote UpdatedUtc.
        if (localNewer && (!remoteNewer || localStamp >= remote.UpdatedUtc)) { await PushPlanAsync(dbId, plan, ct); return "Hochgeladen: " + plan.Name; }

        // Reached only when remote is newer and wins. A failed apply or a vanished record ends
        // with "Abgleich nicht möglich."
        var cloud = await _client.GetPlanAsync(dbId, key, ct);
        if (cloud is not null && await ApplyCloudPlanAsync(cloud, ct)) return "Von online aktualisiert: " + plan.Name;
        return "Abgleich nicht möglich.";
    }

    /// <summary>Lädt einen einzelnen Plan per Schlüssel (z. B. Mitglied hat einen Freigabecode eingegeben). Liefert den lokalen Plan zurück oder null.</summary>
    public async Task<ServicePlan?> PullPlanAsync(string cloudKey, CancellationToken ct = default)
    {
        // Pulls without comparing revisions, so an existing local plan with this key is replaced.
        if (_plans is null || _storage is null || !IsConnected) return null;
        string dbId = _conn.Current!.DbId;
        string key = FirebaseRestClient.SafeKey(cloudKey);
        // Request errors from here propagate to the caller.
        var cloud = await _client.GetPlanAsync(dbId, key, ct);
        if (cloud is null) return null;
        if (!await ApplyCloudPlanAsync(cloud, ct)) return null;
        // The lookup uses the SafeKey form, while ApplyCloudPlanAsync matched on cloud.Key. The
        // method returns whatever plan carries that exact key, or null.
        var plan = (await _plans.GetAllAsync(ct)).FirstOrDefault(p => string.Equals(p.CloudKey, key, StringComparison.Ordinal));
        // A pulled plan is marked shared so that SyncPlansAsync includes it in later full syncs.
        if (plan is not null && !plan.IsShared) { plan.IsShared = true; await _plans.SaveAsync(plan, ct); }
        return plan;
    }

    /// <summary>
    /// Ein geladener, freigegebener Plan wird aktualisiert; die enthaltenen Lieder werden dabei ebenfalls aktualisiert.
    /// </summary>
    public async Task<CloudPullResult> RefreshSharedPlanAsync(ServicePlan plan, CancellationToken ct = default)
    {
        // Not connected is reported as up to date. Unreachable is reported as offline.
        if (!IsConnected) return CloudPullResult.UpToDate();
        if (!await _client.IsReachableAsync(ct)) return CloudPullResult.Offline();

        int songs = 0;
        // Conflict, remote deletion and error stop here and are returned unchanged. UpToDate,
        // Offline and Current go on to the song check.
        var pull = await PullPlanIfNewerAsync(plan, ct);
        if (pull.State is CloudPlanState.Conflict or CloudPlanState.RemotelyDeleted or CloudPlanState.Error)
            return pull;

        string dbId = _conn.Current!.DbId;

        // Lieder des Plans einzeln auf neuere Online-Fassungen prüfen.
        foreach (var entry in plan.Entries.Where(x => x.SongId is not null))
        {
            ct.ThrowIfCancellationRequested();
            // Entries come from the plan object passed in, not from a plan that the pull above may
            // have saved. Songs missing locally are skipped.
            var local = await _repo.GetByIdAsync(entry.SongId!.Value, ct);
            if (local is null) continue;
            string key = KeyOf(local);
            var st = _state.GetSong(key);
            var remote = await _client.GetSongMetaAsync(dbId, key, ct);
            // Same rule as CheckForNewerAsync, but comparing RevOf instead of UpdatedUtc. Request
            // errors in this loop are not caught and propagate.
            if (remote is { Deleted: false } && RevOf(remote) > st.Rev && !st.PendingUpload)
            {
                var cloudSong = await _client.GetSongAsync(dbId, key, ct);
                if (cloudSong is not null && await ApplyCloudSongAsync(cloudSong, ct)) songs++;
            }
        }
        // Example: pull message "Cloud-Version übernommen · Revision 7001" plus 2 songs gives "… ·
        // 2 Lied(er) aktualisiert."; Trim removes edge whitespace. The with expression keeps the
        // state, revision and remote plan of the pull result.
        string message = pull.Message + (songs > 0 ? $" · {songs} Lied(er) aktualisiert." : "");
        return pull with { Message = message.Trim() };
    }

    /// <summary>Lädt alle lokalen Lieder hoch.</summary>
    public async Task<SyncReport> UploadAllAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Does not take the full-sync gate, so it can overlap a running SyncAllAsync.
        if (!IsConnected) return new SyncReport(0, 0, 0, "Nicht mit einer Online-Datenbank verbunden.");
        if (!await _client.IsReachableAsync(ct)) return new SyncReport(0, 0, 0, "Keine Internetverbindung.");
        string dbId = _conn.Current!.DbId;
        int up = 0, fail = 0, done = 0;
        var locals = await _repo.GetAllAsync(ct);
        // Every indexed song is pushed regardless of state, so newer online versions are
        // overwritten.
        var byKey = IndexByKey(locals, out int duplicates); // doppelte Liednummern: jede nur einmal hochladen
        foreach (var song in byKey.Values)
        {
            ct.ThrowIfCancellationRequested();
            done++;
            progress?.Report($"Hochladen {done}/{byKey.Count}: {song.Title}");
            // Each song that fails is counted and skipped, so one failure does not stop the rest.
            try { await PushSongAsync(dbId, song, ct); up++; }
            catch { fail++; }
        }
        return new SyncReport(up, 0, fail, $"{up} Lied(er) in die Online-Datenbank übertragen"
            + (fail > 0 ? $", {fail} fehlgeschlagen" : "")
            + (duplicates > 0 ? $" · {duplicates} doppelte Liednummer(n) übersprungen" : "") + ".");
    }

    /// <summary>Ist der verbundene Benutzer Eigentümer der Online-Datenbank?</summary>
    public bool IsOwner => _conn.Current?.IsOwner ?? false;

    /// <summary>Gleicht ein einzelnes Lied mit der Online-Datenbank ab; ohne Verbindung wird die Änderung vorgemerkt.</summary>
    public async Task<string> SyncSongAsync(Song song, CancellationToken ct = default)
    {
        // Not connected returns without marking the song. Only the unreachable case below marks it
        // pending.
        if (!IsConnected) return "Nicht mit einer Online-Datenbank verbunden.";
        if (!await _client.IsReachableAsync(ct))
        {
            // Marks the song pending so the next full sync treats it as locally newer and uploads
            // it.
            MarkSongChanged(song);
            return "Keine Internetverbindung – Änderung wurde vorgemerkt.";
        }

        string dbId = _conn.Current!.DbId;
        string key = KeyOf(song);
        var st = _state.GetSong(key);
        var remote = await _client.GetSongMetaAsync(dbId, key, ct);
        long localStamp = StampOf(song);
        bool localNewer = st.PendingUpload || localStamp > st.LocalStamp;
        bool remoteNewer = remote is not null && !remote.Deleted && remote.UpdatedUtc > st.Rev;

        // A missing or tombstoned record is recreated from the local song.
        if (remote is null || remote.Deleted) { await PushSongAsync(dbId, song, ct); return "Online angelegt: " + song.Title; }
        if (!localNewer && !remoteNewer) return "Bereits aktuell: " + song.Title;
        // Example: LocalStamp 2000, Rev 1000, local 2200, remote 2500: both are newer but 2200 <
        // 2500, so the online version is downloaded.
        if (localNewer && (!remoteNewer || localStamp >= remote.UpdatedUtc))
        {
            await PushSongAsync(dbId, song, ct);
            return "Hochgeladen: " + song.Title;
        }

        var cloud = await _client.GetSongAsync(dbId, key, ct);
        if (cloud is not null && await ApplyCloudSongAsync(cloud, ct)) return "Von online aktualisiert: " + song.Title;
        return "Abgleich nicht möglich.";
    }

    /// <summary>Kürzt einen Text auf höchstens 48 Zeichen.</summary>
    internal static string Short(string s) => s.Length <= 48 ? s : s.Substring(0, 47) + "…";

    /// <summary>
    /// Revision eines Cloud-Meta möglichst robust: bei älteren Datensätzen ohne Revision zählt zumindest updatedUtc.
    /// </summary>
    private static long RevOf(CloudMeta? m) => m is null ? 0 : Math.Max(m.UpdatedUtc, m.Rev);

    /// <summary>
    /// Überprüft, ob der Online-Stand des Plans neuer ist, und übernimmt ihn dann komplett. Ablaufpläne
    /// mit lokalen Änderungen werden nicht überschrieben, stattdessen wird der Konflikt gemeldet.
    /// </summary>
    /// <param name="plan">Der bereits freigegebene lokale Plan mit CloudKey</param>
    public async Task<CloudPullResult> PullPlanIfNewerAsync(ServicePlan plan, CancellationToken ct = default)
    {
        // Missing modules, no connection and no CloudKey all look like "up to date" to the caller.
        if (_plans is null || _storage is null || !IsConnected) return CloudPullResult.UpToDate();
        if (string.IsNullOrWhiteSpace(plan.CloudKey)) return CloudPullResult.UpToDate();
        string dbId = _conn.Current!.DbId;
        string key = FirebaseRestClient.SafeKey(plan.CloudKey);

        var st = _state.GetPlan(key);
        CloudMeta? meta;
        try { meta = await _client.GetPlanMetaAsync(dbId, key, ct); }
        catch { return CloudPullResult.Offline(); }
        // No remote record is treated as up to date here, not as a deletion.
        if (meta is null) return CloudPullResult.UpToDate();
        // A tombstone yields RemotelyDeleted with revision 0 and no remote plan.
        if (meta.Deleted) return new CloudPullResult(CloudPlanState.RemotelyDeleted, "Dieser Ablaufplan wurde online entfernt.", 0, null);

        long remoteRev = RevOf(meta);
        // Example: stored Rev 7001 and remote 7001: up to date. Remote 7500 goes on to the
        // local-change check.
        if (remoteRev <= st.Rev) return CloudPullResult.UpToDate();

        // Lokale Änderungen vorhanden → nicht überschreiben, sondern den Konflikt samt Online-Fassung melden.
        bool localChanged = st.PendingUpload || StampOf(plan) > st.LocalStamp;
        // A local edit blocks the automatic pull. The remote plan is returned with the conflict so
        // that ApplyRemotePlanAsync or ApplyRemotePlanAsCopyAsync can resolve it without another
        // request.
        if (localChanged)
        {
            CloudPlan? remote = null;
            // If this fetch fails, the conflict is still reported, with a null remote plan.
            try { remote = await _client.GetPlanAsync(dbId, key, ct); } catch { /* nicht überschreiben */ }
            return new CloudPullResult(
                CloudPlanState.Conflict,
                "Für diesen Ablaufplan liegt eine neuere Cloud-Version vor.",
                remoteRev,
                remote);
        }

        CloudPlan? cloud;
        // A failed fetch becomes an Error result carrying the exception message.
        try { cloud = await _client.GetPlanAsync(dbId, key, ct); }
        catch (Exception ex) { return new CloudPullResult(CloudPlanState.Error, "Abgleich fehlgeschlagen: " + ex.Message, 0, null); }
        if (cloud is null) return CloudPullResult.UpToDate();
        // On success, the result carries the revision that was taken over.
        return await ApplyCloudPlanAsync(cloud, ct)
            ? new CloudPullResult(CloudPlanState.Current, $"Cloud-Version übernommen · Revision {remoteRev}", remoteRev, null)
            : new CloudPullResult(CloudPlanState.Error, "Die Cloud-Version konnte nicht übernommen werden.", 0, null);
    }

    /// <summary>
    /// Reine Auskunft (Banner, Menü-Zeichen): vergleicht die Online-Revision mit dem zuletzt geholten Stand
    /// und der lokalen Änderungsspur. Verändert nichts.
    /// </summary>
    public async Task<CloudPlanState> GetPlanStateAsync(ServicePlan plan, CancellationToken ct = default)
    {
        // No connection or no key reports Current, not Offline. Only a failed request reports
        // Offline.
        if (!IsConnected || string.IsNullOrWhiteSpace(plan.CloudKey)) return CloudPlanState.Current;
        try
        {
            string key = FirebaseRestClient.SafeKey(plan.CloudKey);
            var remote = await _client.GetPlanMetaAsync(_conn.Current!.DbId, key, ct);
            // A missing remote record is reported as Current, not as a deletion.
            if (remote is null) return CloudPlanState.Current;                    // lokal, aber noch nicht hochgeladen – kein Konflikt
            if (remote.Deleted) return CloudPlanState.RemotelyDeleted;
            var st = _state.GetPlan(key);
            // Example: stored Rev 7001, remote 7500, nothing changed locally: UpdateAvailable.
            // With a pending edit as well: Conflict.
            bool newerOnline = RevOf(remote) > st.Rev;
            bool changedHere = st.PendingUpload || StampOf(plan) > st.LocalStamp;
            if (newerOnline && changedHere) return CloudPlanState.Conflict;
            if (newerOnline) return CloudPlanState.UpdateAvailable;
            return CloudPlanState.Current;
        }
        catch { return CloudPlanState.Offline; }
    }

    /// <summary>Manueller Abgleich: lädt die Version aus der Cloud und ersetzt den lokalen Stand (lokale Änderungen gehen verloren).</summary>
    public async Task<bool> ForcePullPlanAsync(ServicePlan plan, CancellationToken ct = default)
    {
        // Replaces the local plan through ApplyCloudPlanAsync without any revision or local-change
        // check.
        if (_plans is null || _storage is null || !IsConnected || string.IsNullOrWhiteSpace(plan.CloudKey)) return false;
        string dbId = _conn.Current!.DbId;
        string key = FirebaseRestClient.SafeKey(plan.CloudKey);
        CloudPlan? cloud;
        try { cloud = await _client.GetPlanAsync(dbId, key, ct); }
        catch { return false; }
        if (cloud is null) return false;
        // False covers a missing module, no connection, no key, a failed request, a missing record
        // and an unreadable payload alike.
        return await ApplyCloudPlanAsync(cloud, ct);
    }

    /// <summary>Beschreibt die Unterschiede zwischen lokalem Plan und Cloud-Fassung (Titel, Datum, hinzugekommene/entfernte Einträge).</summary>
    public async Task<IReadOnlyList<string>> DescribeRemoteChangesAsync(ServicePlan localPlan, CancellationToken ct = default)
    {
        var changes = new List<string>();
        // Returns an empty list when no comparison is possible.
        if (!IsConnected || string.IsNullOrWhiteSpace(localPlan.CloudKey)) return changes;
        try
        {
            string key = FirebaseRestClient.SafeKey(localPlan.CloudKey);
            var cloud = await _client.GetPlanAsync(_conn.Current!.DbId, key, ct);
            if (cloud is null || string.IsNullOrWhiteSpace(cloud.Payload)) return changes;
            var cp = JsonSerializer.Deserialize<CloudPlanPayload>(cloud.Payload, Json);
            if (cp is null) return changes;

            // Names are compared trimmed, and null counts as empty.
            if (!string.Equals((localPlan.Name ?? "").Trim(), (cp.Name ?? "").Trim(), StringComparison.Ordinal))
                changes.Add("Titel: " + localPlan.Name + " → " + cp.Name);
            // Only the calendar dates are compared; time of day is ignored.
            if (localPlan.Date.Date != cp.Date.Date) changes.Add($"Datum: {localPlan.Date:dd.MM.yyyy} → {cp.Date:dd.MM.yyyy}");

            // Lied-/Baustein-Änderungen über die Titel-Folge.
            var localTitles = localPlan.Entries.OrderBy(e => e.Order).Select(e => (e.Title ?? "").Trim()).ToList();
            var cloudTitles = cp.Entries.OrderBy(e => e.Order).Select(e => (e.Title ?? "").Trim()).ToList();
            // Except compares as sets, so repeated titles collapse and position is ignored. At
            // most six additions and six removals are listed, blank titles are dropped, and Short
            // limits each title to 48 characters.
            foreach (var added in cloudTitles.Except(localTitles).Where(x => x != "").Take(6))
                changes.Add("+ Neu: " + Short(added));
            foreach (var removed in localTitles.Except(cloudTitles).Where(x => x != "").Take(6))
                changes.Add("– Entfernt: " + Short(removed));
            // Example: local A,B,C and cloud A,C,D give "+ Neu: D", "– Entfernt: B", then equal
            // counts with a different sequence add "Reihenfolge oder Inhalt geändert".
            if (localTitles.Count != cloudTitles.Count) changes.Add($"Bausteine: {localTitles.Count} → {cloudTitles.Count}");
            else if (!localTitles.SequenceEqual(cloudTitles)) changes.Add("Reihenfolge oder Inhalt geändert");
            // If only the payload differs in other fields, one generic line is returned so the
            // list is never empty after a successful comparison.
            if (changes.Count == 0) changes.Add("Inhalt aktualisiert.");
        }
        catch { /* unterdrückt */ }
        // An exception partway through leaves the lines collected so far, so a partial list is
        // possible.
        return changes;
    }

    /// <summary>Listet alle in der Online-Datenbank freigegebenen Ablaufpläne.</summary>
    public async Task<IReadOnlyList<CloudPlan>> ListSharedPlansAsync(CancellationToken ct = default)
    {
        if (!IsConnected) return Array.Empty<CloudPlan>();
        // Errors and no connection both yield an empty list.
        try { return await _client.ListPlansAsync(_conn.Current!.DbId, ct); }
        catch { return Array.Empty<CloudPlan>(); }
    }

    /// <summary>Veröffentlicht einen eigenen Plan in die Cloud-Datenbank, sodass Mitglieder ihn laden können.</summary>
    public async Task<string> PublishPlanAsync(ServicePlan plan, CancellationToken ct = default)
    {
        if (_plans is null || _storage is null) return "Freigabe nicht verfügbar.";
        if (!IsConnected) return "Nicht mit einer Online-Datenbank verbunden.";
        if (!await _client.IsReachableAsync(ct)) return "Keine Internetverbindung.";
        // The key is assigned and the plan saved as shared before uploading. If the push throws,
        // the plan stays shared locally and the exception reaches the caller.
        if (string.IsNullOrWhiteSpace(plan.CloudKey)) plan.CloudKey = PlanKey.New();
        plan.IsShared = true;
        await _plans.SaveAsync(plan, ct);
        await PushPlanAsync(_conn.Current!.DbId, plan, ct);
        return "Freigegeben: " + plan.Name;
    }

    /// <summary>Nimmt die Freigabe eines Plans zurück (nur der Eigentümer der Online-Datenbank); der lokale Plan bleibt erhalten.</summary>
    public async Task<string> UnpublishPlanAsync(ServicePlan plan, CancellationToken ct = default)
    {
        if (_plans is null) return "Nicht verfügbar.";
        if (!IsConnected) return "Nicht mit einer Online-Datenbank verbunden.";
        // Ownership is checked before the network, so non-owners get this message even when
        // offline.
        if (!IsOwner) return "Nur der Eigentümer der Online-Datenbank kann eine Freigabe zurücknehmen.";
        if (!await _client.IsReachableAsync(ct)) return "Keine Internetverbindung.";
        // A plan without a key is only unmarked locally; there is no online request.
        if (!string.IsNullOrWhiteSpace(plan.CloudKey))
        {
            string key = FirebaseRestClient.SafeKey(plan.CloudKey);
            try { await _client.DeletePlanAsync(_conn.Current!.DbId, key, ct); }
            catch (Exception ex) { return "Online-Löschung fehlgeschlagen: " + ex.Message; }
            // The state entry is dropped only after the online deletion succeeded.
            _state.Plans.Remove(key);
            _state.Save();
        }
        // The plan itself is kept. Clearing IsShared removes it from the set that SyncPlansAsync
        // compares.
        plan.IsShared = false;
        await _plans.SaveAsync(plan, ct);
        return "Freigabe zurückgenommen: " + plan.Name;
    }

    /// <summary>Löscht einen freigegebenen Plan lokal und – als Eigentümer – auch online.</summary>
    public async Task<string> DeleteSharedPlanAsync(ServicePlan plan, CancellationToken ct = default)
    {
        if (_plans is null) return "Nicht verfügbar.";
        // A null key means the plan never had a cloud identity, so no online deletion or state
        // cleanup is attempted.
        string? key = string.IsNullOrWhiteSpace(plan.CloudKey) ? null : FirebaseRestClient.SafeKey(plan.CloudKey);
        // Only the owner deletes online. For others, and when not connected, the plan is removed
        // locally and the online record stays.
        if (key is not null && IsConnected && IsOwner)
        {
            if (!await _client.IsReachableAsync(ct)) return "Keine Internetverbindung – bitte später erneut löschen.";
            try { await _client.DeletePlanAsync(_conn.Current!.DbId, key, ct); }
            catch (Exception ex) { return "Online-Löschung fehlgeschlagen: " + ex.Message; }
        }
        // Local deletion happens only after a successful online deletion or when none was
        // attempted.
        await _plans.DeleteAsync(plan.Id, ct);
        if (key is not null) { _state.Plans.Remove(key); _state.Save(); }
        return IsOwner && key is not null ? "Gelöscht (auch online): " + plan.Name : "Lokal gelöscht: " + plan.Name;
    }

    /// <summary>Ist eine neuere Version des Plans in der Datenbank vorhanden als lokal geholt?</summary>
    public async Task<bool> IsPlanOutdatedAsync(ServicePlan plan, CancellationToken ct = default)
    {
        // No connection, no key and any error all report "not outdated".
        if (!IsConnected || string.IsNullOrWhiteSpace(plan.CloudKey)) return false;
        try
        {
            var m = await _client.GetPlanMetaAsync(_conn.Current!.DbId, FirebaseRestClient.SafeKey(plan.CloudKey), ct);
            if (m is null || m.Deleted) return false;
            // A tombstone is not counted as outdated. Only a live remote revision above the stored
            // Rev is.
            return RevOf(m) > _state.GetPlan(FirebaseRestClient.SafeKey(plan.CloudKey)).Rev;
        }
        catch { return false; }
    }

    /// <summary>Fragt die Revision des Plans aus der Online-Datenbank ab – ohne den Plan zu holen.</summary>
    public async Task<long> GetRemoteRevAsync(ServicePlan plan, CancellationToken ct = default)
    {
        // -1 stands for unknown: no connection, no key, no record or a failed request.
        if (!IsConnected || string.IsNullOrWhiteSpace(plan.CloudKey)) return -1;
        try
        {
            var m = await _client.GetPlanMetaAsync(_conn.Current!.DbId, FirebaseRestClient.SafeKey(plan.CloudKey), ct);
            // A tombstone returns long.MaxValue, so it compares as newer than any stored revision.
            return m is null ? -1 : (m.Deleted ? long.MaxValue : RevOf(m));
        }
        catch { return -1; }
    }
}
