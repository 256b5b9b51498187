using Lanrotor.Domain;

namespace Lanrotor.Core.Repositories;

public interface ISongRepository
{
    /// <summary>
    /// BackupService ignores the returned Song.
    /// </summary>
    Task<Song> AddAsync(Song song, CancellationToken ct = default);
    Task UpdateAsync(Song song, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Alle Lieder leeren — vor einer Wiederherstellung im Modus „ersetzen".
    /// </summary>
    Task DeleteAllAsync(CancellationToken ct = default);

    Task<Song?> GetByIdAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// In BackupService, a non-null result picks overwrite, merge or skip. It then reloads the song
    /// by its Id before changing it.
    /// </summary>
    Task<Song?> FindDuplicateAsync(Song candidate, CancellationToken ct = default);
    Task<IReadOnlyList<Song>> SearchAsync(string query, int limit = 50, CancellationToken ct = default);
    /// <summary>Eindeutige Dublettenkennung (<see cref="SongIdentity"/>).</summary>
    Task<Song?> FindByIdentityAsync(string identityKey, CancellationToken ct = default);
    Task<int> CountAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Song>> GetAllAsync(CancellationToken ct = default);

    /// <summary>
    /// Massenbearbeitung: wendet <paramref name="apply"/> je Lied an, das
    /// <paramref name="match"/> erfüllt. Gibt die Anzahl geänderter Lieder zurück.
    /// </summary>
    Task<int> BulkEditAsync(Func<Song, bool> match, Action<Song> apply, CancellationToken ct = default);
}
