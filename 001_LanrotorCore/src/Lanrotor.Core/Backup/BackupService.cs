/*
 * Turns the song repository's contents into an encrypted backup file and plays such a file back
 * into the repository. ExportAsync reads all songs, optionally keeping only one songbook, converts
 * each to a DTO, serializes the whole set, encrypts it with BackupCodec and writes the bytes in
 * one go. ValidateAsync runs the reverse path (decrypt, then deserialize) without touching the
 * repository and hands back the parsed data inside a BackupInfo. ImportAsync takes such BackupData
 * and applies a RestoreMode song by song, counting each outcome in a RestoreReport. All three
 * report progress through the optional IProgress callback.
 */
using Lanrotor.Core.Repositories;
using Lanrotor.Domain;

namespace Lanrotor.Core.Backup;

/// <summary>Schnellprüfung einer .smbak-Datei (Tür-Schild „Das ist kein…").</summary>
public sealed record BackupInfo(
    bool Ok, int SongCount, DateTime CreatedUtc, string App, string? Error, BackupData? Data);

/// <summary>
/// Filled by ImportAsync: every processed song raises exactly one of Added, Updated, Merged or
/// Skipped, so on return they add up to Total.
/// </summary>
public sealed class RestoreReport
{
    public int Total { get; set; }
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Merged { get; set; }
    public int Skipped { get; set; }

    public override string ToString()
    {
        // "neu" and "übersprungen" always appear, the other two only when non-zero; Added 3,
        // Updated 2, Skipped 1, Total 6 gives "3 neu, 2 überschrieben, 1 übersprungen (von 6).".
        var parts = new List<string> { $"{Added} neu" };
        if (Merged > 0) parts.Add($"{Merged} ergänzt");
        if (Updated > 0) parts.Add($"{Updated} überschrieben");
        parts.Add($"{Skipped} übersprungen");
        return string.Join(", ", parts) + $" (von {Total}).";
    }
}

/// <summary>Sicherung erstellen und Sicherungen zurückspielen.</summary>
public sealed class BackupService
{
    private readonly ISongRepository _repo;
    /// <summary>
    /// Written unchanged into the manifest's App field of every export.
    /// </summary>
    private readonly string _appVersion;

    public const string Extension = ".smbak";

    /// <param name="appVersion">
    /// Anzeigename der eingesetzten Oberfläche (z. B. „Lanrotor Web 6.1.0"),
    /// wird in der Sicherungs-Kennung der Datei vermerkt.
    /// </param>
    public BackupService(ISongRepository repo, string appVersion = "")
    {
        _repo = repo;
        _appVersion = appVersion;
    }

    /// <summary>
    /// Sicherungsdatei-Name nach der gewählten Kennung:
    /// Songbuch + Datum + Kurzkennung — etwa
    /// <c>Lanrotor-Sicherung_Gemeindelieder_2026-05-10-1735_3f9a1c.smbak</c>.
    /// Ohne Songbuch entfällt der Songbuch-Teil.
    /// </summary>
    public static string SuggestFileName(DateTime now, string? songbook = null)
    {
        // Minute resolution only, so two exports in the same minute differ only by the random code
        // below.
        var stamp = now.ToString("yyyy-MM-dd-HHmm");
        // First six hex digits of a fresh GUID, which keeps names from the same minute apart.
        var code = Guid.NewGuid().ToString("N")[..6];
        var book = "";
        if (!string.IsNullOrWhiteSpace(songbook))
        {
            // Keeps letters, digits, spaces and hyphens and trims the ends.
            var safe = new string(songbook.Where(c => char.IsLetterOrDigit(c) ||
                                                      c == ' ' || c == '-').ToArray()).Trim();
            // "Lobpreis & Dank" loses the ampersand, leaving two spaces, and becomes
            // "Lobpreis--Dank".
            safe = safe.Replace(' ', '-');
            // If filtering leaves nothing, the name looks as if no songbook had been given.
            if (safe.Length > 0) book = "_" + safe;
        }
        return $"Lanrotor-Sicherung{book}_{stamp}_{code}{Extension}";
    }

    /// <summary>Aktuellen Bestand in eine Sicherungsdatei schreiben.</summary>
    /// <returns>Anzahl der gesicherten Lieder.</returns>
    public async Task<int> ExportAsync(string path, IProgress<BackupProgress>? progress = null,
        string? songbook = null, CancellationToken ct = default)
    {
        progress?.Report(new BackupProgress("Sicherung wird vorbereitet …", 0, 0, true));
        var songs = await _repo.GetAllAsync(ct);
        if (!string.IsNullOrWhiteSpace(songbook))
        {
            // Both sides go through NormBook, so the filter matches whatever normalizes to the
            // same songbook key.
            var wanted = SongIdentity.NormBook(songbook);
            songs = songs.Where(s => SongIdentity.NormBook(s.Songbook) == wanted).ToList();
        }
        // Counted after filtering, so the manifest's SongCount describes the exported subset.
        var total = songs.Count;

        var data = new BackupData
        {
            Manifest = new BackupManifest
            {
                App = _appVersion, SongCount = total, CreatedUtc = DateTime.UtcNow
            }
        };
        var done = 0;
        foreach (var song in songs)
        {
            // Cancellation is checked per song and throws before any bytes are written.
            ct.ThrowIfCancellationRequested();
            data.Songs.Add(BackupModels.ToDto(song));
            // Reports after every 20th song and after the last; 45 songs report at 20, 40 and 45,
            // and an empty set reports nothing here.
            if (++done % 20 == 0 || done == total)
                progress?.Report(new BackupProgress("Lieder werden gesichert …", done, total, false));
        }

        progress?.Report(new BackupProgress("Wird verschlüsselt und geschrieben …", total, total, true));
        // Verschlüsselt schreiben (vgl. BackupCodec).
        var bytes = BackupCodec.Encrypt(BackupModels.Serialize(data));
        await File.WriteAllBytesAsync(path, bytes, ct);
        progress?.Report(new BackupProgress("Sicherung abgeschlossen.", total, total, false));
        return total;
    }

    /// <summary>Datei prüfen, ohne etwas zu verändern.</summary>
    public async Task<BackupInfo> ValidateAsync(string path, CancellationToken ct = default)
    {
        try
        {
            var raw = await File.ReadAllBytesAsync(path, ct);
            // Nur als unsere verschlüsselte Sicherung erkennbar; fremde/zerstörte
            // Dateien werden mit einer Meldung abgewiesen.
            var data = BackupModels.Deserialize(BackupCodec.Decrypt(raw));
            // Prefers the manifest's count and falls back to the real list length when the
            // manifest says zero or less.
            var count = data.Manifest.SongCount > 0 ? data.Manifest.SongCount : data.Songs.Count;
            return new BackupInfo(true, count, data.Manifest.CreatedUtc, data.Manifest.App, null, data);
        }
        catch (Exception ex)
        {
            // Any exception, including a missing file, failed decryption, bad format or
            // cancellation, becomes Ok = false with the message and no data instead of being
            // thrown.
            return new BackupInfo(false, 0, default, "", ex.Message, null);
        }
    }

    /// <summary>Sicherung in den Bestand zurückspielen.</summary>
    public async Task<RestoreReport> ImportAsync(BackupData data, RestoreMode mode,
        IProgress<BackupProgress>? progress = null, CancellationToken ct = default)
    {
        // Total comes from the actual song list, not from the manifest count.
        var report = new RestoreReport { Total = data.Songs.Count };

        if (mode == RestoreMode.Replace)
        {
            progress?.Report(new BackupProgress("Datenbank wird geleert …", 0, report.Total, true));
            // Everything is deleted before the first add, so a failure or cancellation later
            // leaves only the songs restored so far.
            await _repo.DeleteAllAsync(ct);
        }

        var done = 0;
        foreach (var dto in data.Songs)
        {
            ct.ThrowIfCancellationRequested();
            var song = BackupModels.FromDto(dto);

            if (mode == RestoreMode.Replace)
            {
                // No duplicate lookup here: the store was emptied, so every backup entry is added,
                // repeated ones included.
                await _repo.AddAsync(song, ct);
                report.Added++;
            }
            else
            {
                // The other three modes first ask the repository for a matching stored song;
                // without one the song is added whatever the mode.
                var existing = await _repo.FindDuplicateAsync(song, ct);
                if (existing == null)
                {
                    await _repo.AddAsync(song, ct);
                    report.Added++;
                }
                else if (mode == RestoreMode.Overwrite)
                {
                    // Reloads by Id and falls back to the instance returned by the duplicate
                    // search if that lookup yields null.
                    var target = await _repo.GetByIdAsync(existing.Id, ct) ?? existing;
                    // The stored song takes the backup's field values.
                    BackupModels.ApplyDtoTo(target, dto);
                    await _repo.UpdateAsync(target, ct);
                    report.Updated++;
                }
                else if (mode == RestoreMode.Merge)
                {
                    var target = await _repo.GetByIdAsync(existing.Id, ct) ?? existing;
                    // MergeDtoInto reports whether anything changed; only then is the song saved,
                    // otherwise it counts as skipped.
                    if (BackupModels.MergeDtoInto(target, dto))
                    {
                        await _repo.UpdateAsync(target, ct);
                        report.Merged++;
                    }
                    else
                    {
                        report.Skipped++;
                    }
                }
                else
                {
                    // Reached in Skip mode whenever a duplicate exists.
                    report.Skipped++;
                }
            }

            // Reports after every 10th song and after the last.
            if (++done % 10 == 0 || done == report.Total)
                progress?.Report(new BackupProgress("Lieder werden wiederhergestellt …", done, report.Total, false));
        }

        progress?.Report(new BackupProgress("Wiederherstellung abgeschlossen.", report.Total, report.Total, false));
        return report;
    }
}
