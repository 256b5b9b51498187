/*
 * Connects this installation to an online database whose profile is read and written through
 * ICloudClient, keeping the connection in a JSON file and a device id in a text file under the
 * given directory. The constructor loads both, and Current mirrors the JSON file: every successful
 * action ends in Save, which stamps the device id and time before writing. The owner path derives
 * the database id and fingerprint from the e-mail, checks ownership and the current password, then
 * issues a fresh password with SetNewPassword and puts the profile. ConnectAsync only verifies a
 * password, and RenewPasswordAsync needs an owner connection. Only HttpRequestException and
 * TaskCanceledException become failure results; other exceptions reach the caller.
 */
using System.Text.Json;

namespace Lanrotor.Core.Cloud;

/// <summary>Ergebnis einer Verbindungsaktion (Meldung für die Einstellungen).</summary>
public sealed record CloudConnectResult(bool Ok, string Message);

/// <summary>
/// Verbindung dieser Installation mit einer Online-Datenbank: anlegen (Eigentümer), mit Kennung und
/// Kennwort verbinden, Kennwort erneuern, trennen. Der Verbindungsstand liegt in appDataDir.
/// </summary>
public sealed class CloudConnectionService
{
    private readonly ICloudClient _client;
    private readonly string _file;
    private readonly string _deviceId;

    public CloudConnectionService(ICloudClient client, string appDataDir)
    {
        _client = client;
        Directory.CreateDirectory(appDataDir);
        _file = Path.Combine(appDataDir, "cloud-connection.json");
        _deviceId = LoadDeviceId(Path.Combine(appDataDir, "cloud-device.txt"));
        // A missing file, unreadable content or JSON that fails to deserialize all leave Current
        // null, so a damaged file reads as not connected rather than failing the constructor.
        try { Current = File.Exists(_file) ? JsonSerializer.Deserialize<CloudConnectionInfo>(File.ReadAllText(_file)) : null; }
        catch { Current = null; }
    }

    public CloudConnectionInfo? Current { get; private set; }

    /// <summary>
    /// A loaded connection whose DbId is blank still counts as disconnected.
    /// </summary>
    public bool IsConnected => !string.IsNullOrWhiteSpace(Current?.DbId);

    /// <summary>Legt die Online-Datenbank des Eigentümers an oder verbindet ihn neu (mit frischem Kennwort).
    /// Neu verbinden verlangt das aktuelle Kennwort: das gespeicherte dieser Installation oder <paramref name="currentPassword"/>.</summary>
    public async Task<CloudConnectResult> CreateOrReconnectAsync(string email, string displayName, string appVersion,
        string? currentPassword = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(email)) return new(false, "Bitte die E-Mail-Adresse eingeben.");
        // The id and fingerprint are both derived from the e-mail, so the same address always
        // leads to the same database id.
        string dbId = CloudIdentity.DatabaseIdFromEmail(email);
        string fingerprint = CloudIdentity.EmailFingerprint(email);
        try
        {
            var profile = await _client.GetProfileAsync(dbId, ct);
            // Ownership is checked before the password, so a foreign e-mail is rejected even when
            // the password would match.
            if (profile is not null && profile.OwnerFingerprint != fingerprint)
                return new(false, "Diese Datenbank-Kennung gehört zu einer anderen E-Mail-Adresse.");
            // An owner reconnecting from the PC already connected to this database needs no
            // password input, because the stored one is used.
            if (string.IsNullOrWhiteSpace(currentPassword) && Current?.DbId == dbId) currentPassword = Current.Password;
            // The password is checked only when the profile already exists. A brand-new database
            // needs no password.
            if (profile is not null && !CloudIdentity.VerifyPassword(profile.PasswordSalt, profile.PasswordHash, (currentPassword ?? "").Trim()))
                return new(false, "Diese Online-Datenbank besteht bereits. Zum Neuverbinden bitte ihr aktuelles Kennwort unter „Zugangskennwort“ eingeben.");
            // This is captured before the null profile is replaced on the next line, because
            // afterwards a created profile can no longer be told apart from an existing one.
            bool created = profile is null;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            profile ??= new CloudProfile { DbId = dbId, OwnerFingerprint = fingerprint, CreatedUtc = now, CreatedByApp = appVersion };
            // A blank display name keeps the name already stored in the profile.
            if (!string.IsNullOrWhiteSpace(displayName)) profile.DisplayName = displayName.Trim();
            // Even a reconnect replaces salt and hash, so the previous password stops matching and
            // other PCs must connect again.
            string password = SetNewPassword(profile, now);
            await _client.PutProfileAsync(profile, ct);
            // The local file is written only after the remote put returned. A network failure
            // there leaves the previous local connection in place.
            Save(new CloudConnectionInfo { DbId = dbId, Password = password, IsOwner = true, DisplayName = profile.DisplayName });
            return new(true, (created ? "Online-Datenbank angelegt." : "Mit deiner Online-Datenbank neu verbunden – das Kennwort wurde erneuert.")
                + $" Kennung: {dbId} · Kennwort: {password}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new(false, "Die Online-Datenbank ist nicht erreichbar.");
        }
    }

    /// <summary>Verbindet diese Installation mit einer bestehenden Online-Datenbank.</summary>
    public async Task<CloudConnectResult> ConnectAsync(string dbId, string password, CancellationToken ct = default)
    {
        // Ids are compared in upper case, so " ab12 " is looked up as "AB12".
        dbId = (dbId ?? "").Trim().ToUpperInvariant();
        password = (password ?? "").Trim();
        if (dbId.Length == 0 || password.Length == 0) return new(false, "Bitte Datenbank-Kennung und Kennwort eingeben.");
        try
        {
            var profile = await _client.GetProfileAsync(dbId, ct);
            if (profile is null) return new(false, "Keine Online-Datenbank mit dieser Kennung gefunden.");
            if (!CloudIdentity.VerifyPassword(profile.PasswordSalt, profile.PasswordHash, password))
                return new(false, "Das Kennwort ist falsch.");
            // Connections made here are never owner connections, so RenewPasswordAsync refuses on
            // this installation.
            Save(new CloudConnectionInfo { DbId = dbId, Password = password, IsOwner = false, DisplayName = profile.DisplayName });
            return new(true, "Verbunden mit " + (string.IsNullOrWhiteSpace(profile.DisplayName) ? dbId : profile.DisplayName) + ".");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new(false, "Die Online-Datenbank ist nicht erreichbar.");
        }
    }

    /// <summary>Neues Kennwort (nur Eigentümer); andere PCs müssen sich danach neu verbinden.</summary>
    public async Task<CloudConnectResult> RenewPasswordAsync(CancellationToken ct = default)
    {
        var info = Current;
        if (info is null || !IsConnected) return new(false, "Nicht mit einer Online-Datenbank verbunden.");
        if (!info.IsOwner) return new(false, "Nur der Eigentümer kann das Kennwort erneuern.");
        try
        {
            // The profile is fetched fresh so that the renewal overwrites the current remote
            // state.
            var profile = await _client.GetProfileAsync(info.DbId, ct);
            if (profile is null) return new(false, "Die Online-Datenbank wurde nicht gefunden.");
            string password = SetNewPassword(profile, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            await _client.PutProfileAsync(profile, ct);
            // The info object is changed in place, and Save then stores it again as Current with a
            // new timestamp.
            info.Password = password;
            Save(info);
            return new(true, "Neues Kennwort: " + password);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new(false, "Die Online-Datenbank ist nicht erreichbar.");
        }
    }

    /// <summary>Trennt die Verbindung; die lokale Datenbank bleibt unberührt.</summary>
    public void Disconnect()
    {
        Current = null;
        // The device id file is kept, so the same device id is reused after a later reconnect.
        try { File.Delete(_file); } catch { /* nächster Start liest dann eben nichts */ }
    }

    /// <summary>
    /// Each call creates a new salt and stores only the salted hash. The plain password is returned
    /// to the caller and exists nowhere else, and the profile is only changed in memory until the
    /// caller puts it.
    /// </summary>
    private static string SetNewPassword(CloudProfile profile, long now)
    {
        string password = CloudIdentity.NewPassword();
        profile.PasswordSalt = CloudIdentity.NewSalt();
        profile.PasswordHash = CloudIdentity.HashPassword(profile.PasswordSalt, password);
        profile.PasswordUpdatedUtc = now;
        return password;
    }

    /// <summary>
    /// Errors while writing the file reach the caller after Current has already been replaced.
    /// </summary>
    private void Save(CloudConnectionInfo info)
    {
        info.DeviceId = _deviceId;
        info.ConnectedUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Current = info;
        File.WriteAllText(_file, JsonSerializer.Serialize(info));
    }

    /// <summary>
    /// An existing file is reused as is after trimming, even when it is empty. Otherwise a 32-digit
    /// hex GUID is created; if it cannot be written, a new id appears on the next start.
    /// </summary>
    private static string LoadDeviceId(string path)
    {
        try { if (File.Exists(path)) return File.ReadAllText(path).Trim(); } catch { }
        var id = Guid.NewGuid().ToString("N");
        try { File.WriteAllText(path, id); } catch { }
        return id;
    }
}
