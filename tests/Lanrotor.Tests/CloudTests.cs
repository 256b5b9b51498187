using FirebaseStandIn;
using Lanrotor.Core.Cloud;
using Lanrotor.Core.Plans;
using Lanrotor.Data;
using Lanrotor.Domain;
using Microsoft.AspNetCore.Builder;

namespace Lanrotor.Tests;

/// <summary>Firebase-Stand-in (stubs/FirebaseStandIn) auf einem freien Loopback-Port.</summary>
public sealed class StandIn : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, so the real address is only known once
    /// the app has started.
    /// </summary>
    private readonly WebApplication _app = FirebaseStandInServer.Create("http://127.0.0.1:0");
    public string Url => _app.Urls.First();

    /// <summary>
    /// The app is started before the instance is handed out, so Url is read after the server has
    /// bound its address.
    /// </summary>
    public static async Task<StandIn> StartAsync()
    {
        var s = new StandIn();
        await s._app.StartAsync();
        return s;
    }

    /// <summary>
    /// Stops the server but keeps the object, so a test can go offline midway while await using
    /// still disposes it at the end.
    /// </summary>
    public Task StopAsync() => _app.StopAsync();
    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>Der Server verweigert DELETE-Anfragen, solange Deny gesetzt ist.</summary>
public sealed class DeleteGate() : DelegatingHandler(new HttpClientHandler())
{
    public bool Deny { get; set; }

    /// <summary>
    /// While Deny is set, DELETE requests get a local 403 and never reach the server; all other
    /// requests, and every request while Deny is false, go to the inner HttpClientHandler.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        Deny && request.Method == HttpMethod.Delete
            ? Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden))
            : base.SendAsync(request, ct);
}

/// <summary>Eine Installation, verbunden wie in App.OnStartup.</summary>
public sealed class Device : IDisposable
{
    /// <summary>
    /// Static, so it serializes construction across all Device instances, including those created
    /// by tests running at the same time.
    /// </summary>
    private static readonly object EnvLock = new();
    private readonly TempDir _dir = new();
    private readonly LanrotorDbContext _db;
    public FirebaseRestClient Firebase { get; }
    public CloudConnectionService Conn { get; }
    public SongRepository Songs { get; }
    public PlanRepository Plans { get; }
    public CloudSyncService Sync { get; }

    public Device(string cloudUrl, HttpMessageHandler? handler = null)
    {
        FirebaseStorageClient storage;
        lock (EnvLock)   // die Clients lesen LANROTOR_CLOUD_URL beim Anlegen
        {
            // The URL is set only long enough for both clients to read it and is cleared before
            // the lock is released, so no other Device or later client picks up this address.
            Environment.SetEnvironmentVariable("LANROTOR_CLOUD_URL", cloudUrl);
            // A passed handler such as DeleteGate is wrapped in an HttpClient for the REST client
            // only; the storage client is built without it.
            Firebase = new FirebaseRestClient(handler is null ? null : new HttpClient(handler));
            storage = new FirebaseStorageClient();
            Environment.SetEnvironmentVariable("LANROTOR_CLOUD_URL", null);
        }
        // The connection state is kept under the data folder, which Restarted reads back.
        Conn = new CloudConnectionService(Firebase, _dir.Path);
        _db = _dir.Db();
        Songs = new SongRepository(_db);
        Plans = new PlanRepository(_db);
        // All sync parts share this device's own folder and database, so two Devices only meet
        // through the server.
        Sync = new CloudSyncService(Firebase, Conn, Songs, new CloudStateStore(_dir.Path), Plans, storage, new ImageCache(_dir.Path), null);
    }

    /// <summary>Programmneustart: der Verbindungsstand wird neu aus dem Datenordner gelesen.</summary>
    public CloudConnectionService Restarted() => new(Firebase, _dir.Path);

    /// <summary>
    /// Single throws when the title is missing or appears twice, so titles must be unique on each
    /// device.
    /// </summary>
    public async Task<Song> SongAsync(string title) => (await Songs.GetAllAsync()).Single(s => s.Title == title);

    public void Dispose()
    {
        _db.Dispose();
        _dir.Dispose();
    }
}

/// <summary>Job 15 (Online-Datenbank verbinden), Job 16 (Lieder abgleichen), Job 17 (Pläne teilen).</summary>
public class CloudTests
{
    /// <summary>
    /// Only device a receives the optional gate. Device b joins with a's id and password, so it is
    /// a member and not the owner.
    /// </summary>
    private static async Task<(Device a, Device b)> ConnectedPairAsync(StandIn server, DeleteGate? gate = null)
    {
        var a = new Device(server.Url, gate);
        var b = new Device(server.Url);
        Assert.True((await a.Conn.CreateOrReconnectAsync("pastor@example.org", "Gemeinde", "1.0")).Ok);
        Assert.True((await b.Conn.ConnectAsync(a.Conn.Current!.DbId, a.Conn.Current.Password)).Ok);
        return (a, b);
    }

    [Fact]
    public async Task Connection_OwnerCreatesOthersConnectWithRightPasswordOnly()
    {
        await using var server = await StandIn.StartAsync();
        using var a = new Device(server.Url);
        using var b = new Device(server.Url);
        using var c = new Device(server.Url);

        // The address has capitals and a trailing space, yet the later reconnect with the
        // lower-case, trimmed form reaches the same database.
        var created = await a.Conn.CreateOrReconnectAsync("Pastor@Example.org ", "Gemeinde", "1.0");
        Assert.True(created.Ok, created.Message);
        var (dbId, password) = (a.Conn.Current!.DbId, a.Conn.Current.Password);
        Assert.True(a.Conn.Current.IsOwner);
        // The success message shows the generated password to the owner.
        Assert.Contains(password, created.Message);

        // A wrong password and an unknown id give different messages, and neither leaves b
        // connected.
        Assert.Equal("Das Kennwort ist falsch.", (await b.Conn.ConnectAsync(dbId, "falsch")).Message);
        Assert.Equal("Keine Online-Datenbank mit dieser Kennung gefunden.", (await b.Conn.ConnectAsync("ZZZZZZZZ", password)).Message);
        Assert.False(b.Conn.IsConnected);
        Assert.True((await b.Conn.ConnectAsync(dbId.ToLowerInvariant(), password)).Ok);
        Assert.False(b.Conn.Current!.IsOwner);
        // Only the owner may renew the password; a member's request fails.
        Assert.False((await b.Conn.RenewPasswordAsync()).Ok);

        Assert.True((await a.Conn.RenewPasswordAsync()).Ok);
        // After renewal the old password is refused and only the new one lets c in.
        Assert.False((await c.Conn.ConnectAsync(dbId, password)).Ok);
        Assert.True((await c.Conn.ConnectAsync(dbId, a.Conn.Current.Password)).Ok);
        // Reconnecting with the same address and an empty name keeps the original id and display
        // name instead of creating a second database.
        var again = await a.Conn.CreateOrReconnectAsync("pastor@example.org", "", "1.0");
        Assert.StartsWith("Mit deiner Online-Datenbank neu verbunden", again.Message);
        Assert.Equal((dbId, "Gemeinde"), (a.Conn.Current.DbId, a.Conn.Current.DisplayName));

        // The disconnect must be stored, because a fresh service over b's folder starts
        // unconnected.
        b.Conn.Disconnect();
        Assert.False(b.Restarted().IsConnected);
        // Neu verbinden als Eigentümer nur mit dem aktuellen Kennwort, nicht mit der E-Mail allein.
        var current = a.Conn.Current.Password;
        Assert.False((await b.Conn.CreateOrReconnectAsync("pastor@example.org", "", "1.0")).Ok);
        // Checked between the two owner attempts to show that the failed attempt left the password
        // unchanged.
        Assert.True((await c.Conn.ConnectAsync(dbId, current)).Ok);
        // With the current password as the extra argument, b becomes an owner of the same
        // database.
        Assert.True((await b.Conn.CreateOrReconnectAsync("pastor@example.org", "", "1.0", current)).Ok);
        Assert.True(b.Conn.Current!.IsOwner);
        // a's stored connection survives b also becoming owner.
        Assert.Equal(dbId, a.Restarted().Current?.DbId);
    }

    [Fact]
    public async Task Songs_SyncBetweenTwoDevicesNewerWinsAndOfflineKeepsPending()
    {
        await using var server = await StandIn.StartAsync();
        var (a, b) = await ConnectedPairAsync(server);
        using var _a = a; using var _b = b;
        await a.Songs.AddAsync(Songs.Make("Way Maker", "7115744", verses: [["Way maker"]]));
        await a.Songs.AddAsync(Songs.Make("Herr, bleib", verses: [["Bleib bei uns"]]));

        Assert.Equal(2, (await a.Sync.UploadAllAsync()).Uploaded);
        Assert.Equal(2, (await b.Sync.SyncAllAsync()).Downloaded);
        // The tombstone is written straight into the server's song index under a key no device
        // uploaded, and the count that follows still reports two songs.
        using (var http = new HttpClient())   // Löschvermerk eines anderen Rechners
            await http.PutAsync($"{server.Url}/lanrotor/{a.Conn.Current!.DbId}/songindex/alt.json", new StringContent("""{"Deleted":true}"""));
        Assert.Equal(2, await b.Sync.CountCloudSongsAsync());
        Assert.Equal("Way maker", (await b.SongAsync("Way Maker")).Blocks[0].Lines[0].Text);

        var onA = await a.SongAsync("Way Maker");
        onA.Author = "Geändert auf A";
        await a.Songs.UpdateAsync(onA);
        // Only UpdateAsync ran, without MarkSongChanged, yet the full sync finds and uploads
        // exactly this one song.
        Assert.Equal(1, (await a.Sync.SyncAllAsync()).Uploaded);
        Assert.Equal(1, (await b.Sync.SyncAllAsync()).Downloaded);
        var onB = await b.SongAsync("Way Maker");
        Assert.Equal("Geändert auf A", onB.Author);

        onB.Author = "Geändert auf B";
        await b.Songs.UpdateAsync(onB);
        // MarkSongChanged queues the song as pending; the next full sync uploads it and empties
        // the queue.
        b.Sync.MarkSongChanged(onB);
        Assert.Equal(1, b.Sync.PendingCount);
        Assert.Equal(1, (await b.Sync.SyncAllAsync()).Uploaded);
        Assert.Equal(0, b.Sync.PendingCount);

        // onA is the copy read before B's edit, so the cloud version counts as newer; after
        // applying it, the same check returns null.
        var newer = await a.Sync.CheckForNewerAsync(onA);
        Assert.NotNull(newer);
        Assert.True(await a.Sync.ApplyCloudSongAsync(newer));
        Assert.Equal("Geändert auf B", (await a.SongAsync("Way Maker")).Author);
        Assert.Null(await a.Sync.CheckForNewerAsync(onA));
        onA.Melody = "neu";
        await a.Songs.UpdateAsync(onA);
        // A local change after applying is uploaded by the single-song sync; an immediate repeat
        // finds nothing to send.
        Assert.Equal("Hochgeladen: Way Maker", await a.Sync.SyncSongAsync(onA));
        Assert.Equal("Bereits aktuell: Way Maker", await a.Sync.SyncSongAsync(onA));

        // With the server down, both the single-song and the full sync keep the change pending
        // instead of dropping it.
        await server.StopAsync();
        onB.Melody = "offline";
        await b.Songs.UpdateAsync(onB);
        Assert.Equal("Keine Internetverbindung – Änderung wurde vorgemerkt.", await b.Sync.SyncSongAsync(onB));
        var offline = await b.Sync.SyncAllAsync();
        Assert.Equal("Keine Internetverbindung – 1 Änderung(en) bleiben vorgemerkt.", offline.Message);
        Assert.Equal(1, b.Sync.PendingCount);
    }

    [Fact]
    public async Task Plans_PublishPullConflictCopyAndRemoval()
    {
        await using var server = await StandIn.StartAsync();
        // The gate sits under device a, so only the owner's delete requests can be refused.
        var gate = new DeleteGate();
        var (a, b) = await ConnectedPairAsync(server, gate);
        using var _a = a; using var _b = b;
        var song = await a.Songs.AddAsync(Songs.Make("Way Maker", "7115744", verses: [["Way maker"]]));
        await a.Sync.UploadAllAsync();
        await b.Sync.SyncAllAsync();
        // Arbitrary bytes; only their round trip through publish and pull is checked.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        var plan = await a.Plans.SaveAsync(new ServicePlan
        {
            Name = "Sonntag",
            Entries =
            {
                new PlanEntry { Order = 0, Title = "Way Maker", SongId = song.Id, SungBlocks = "0" },
                new PlanEntry { Order = 1, Title = "Bilder", ImagesJson = PlanImageCodec.Encode(
                    [new PlanImage { Name = "a.png", Copyright = "© Gemeinde", Base64 = Convert.ToBase64String(png) }]) },
            },
        });

        // Publishing gives the plan the CloudKey that b then uses to pull it.
        Assert.Equal("Freigegeben: Sonntag", await a.Sync.PublishPlanAsync(plan));
        var pulled = await b.Sync.PullPlanAsync(plan.CloudKey!);

        Assert.NotNull(pulled);
        Assert.True(pulled.IsShared);
        var entries = pulled.Entries.OrderBy(e => e.Order).ToList();
        // The pulled entry points at b's own copy of the song, not at a's id, and keeps the sung
        // block selection.
        Assert.Equal(((await b.SongAsync("Way Maker")).Id, "0"), (entries[0].SongId, entries[0].SungBlocks));
        var image = Assert.Single(PlanImageCodec.Decode(entries[1].ImagesJson));
        Assert.Equal("© Gemeinde", image.Copyright);
        Assert.Equal(png, PlanImageCodec.Bytes(image));

        plan.Name = "Sonntag (A)";
        // a renames and uploads while b changes the notes locally, so both sides differ and the
        // pull reports a conflict carrying a's version.
        Assert.StartsWith("Hochgeladen", await a.Sync.SyncPlanAsync(await a.Plans.SaveAsync(plan)));
        pulled.Notes = "lokal geändert";
        await b.Plans.SaveAsync(pulled);
        var pull = await b.Sync.PullPlanIfNewerAsync(pulled);
        Assert.Equal(CloudPlanState.Conflict, pull.State);
        Assert.Equal("Sonntag (A)", pull.Remote?.Name);
        // Keeping local changes uploads b's version over a's, under b's name.
        Assert.Equal("Hochgeladen: Sonntag", await b.Sync.SyncPlanAsync(pulled));   // „Lokale Änderungen behalten“, dann Speichern
        await a.Sync.SyncAllAsync();
        var onA = await a.Plans.GetByIdAsync(plan.Id);
        Assert.Equal(("Sonntag", true), (onA!.Name, onA.IsShared));             // die Fassung von B ist da, der Plan bleibt freigegeben
        // The remote version from the conflict becomes a separate local plan with a name suffix
        // and its own CloudKey, so it no longer follows the shared plan.
        var copy = await b.Sync.ApplyRemotePlanAsCopyAsync(pull.Remote!);
        Assert.Equal("Sonntag (A) (Cloud-Kopie)", copy?.Name);
        Assert.NotEqual(plan.CloudKey, copy!.CloudKey);

        Assert.StartsWith("Nur der Eigentümer", await b.Sync.UnpublishPlanAsync(pulled));
        // With deletes refused, the owner's withdrawal fails and the plan stays shared, so the
        // local flag matches the server.
        gate.Deny = true;
        Assert.StartsWith("Online-Löschung fehlgeschlagen", await a.Sync.UnpublishPlanAsync(plan));
        Assert.True(plan.IsShared);
        gate.Deny = false;
        Assert.StartsWith("Freigabe zurückgenommen", await a.Sync.UnpublishPlanAsync(plan));
        await a.Sync.SyncAllAsync();
        Assert.Contains(await a.Plans.GetAllAsync(), p => p.Id == plan.Id);       // der lokale Plan bleibt erhalten
        // On b's next sync the withdrawn plan disappears by CloudKey, while the copy with its own
        // key remains.
        await b.Sync.SyncAllAsync();
        Assert.DoesNotContain(await b.Plans.GetAllAsync(), p => p.CloudKey == plan.CloudKey);
        Assert.Contains(await b.Plans.GetAllAsync(), p => p.Id == copy.Id);
        Assert.DoesNotContain(await a.Sync.ListSharedPlansAsync(), p => p.Key == copy.CloudKey);   // Kopie bleibt lokal
        // Deleting the copy touches only b's database; deleting a's original also removes it
        // online.
        Assert.Equal("Lokal gelöscht: " + copy.Name, await b.Sync.DeleteSharedPlanAsync(copy));
        Assert.Equal("Gelöscht (auch online): Sonntag", await a.Sync.DeleteSharedPlanAsync(plan));
        Assert.DoesNotContain(await a.Sync.ListSharedPlansAsync(), p => p.Key == plan.CloudKey);
    }
}
