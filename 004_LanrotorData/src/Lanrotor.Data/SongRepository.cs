/*
 * Stores songs through the EF Core context and mirrors each write into a full-text index that
 * shares the same context. Single adds, updates and deletes save first and then touch the index
 * row keyed by the song's Id, while bulk edits and delete-all rebuild the index wholesale.
 * Duplicate and identity lookups query the database, and SearchAsync merges numeric matches ahead
 * of ranked full-text hits.
 */
using Microsoft.EntityFrameworkCore;
using Lanrotor.Core.Repositories;
using Lanrotor.Domain;

namespace Lanrotor.Data;

public sealed class SongRepository : ISongRepository
{
    private readonly LanrotorDbContext _db;
    private readonly SongSearchIndex _index;

    public SongRepository(LanrotorDbContext db)
    {
        _db = db;
        // The index runs its SQL on this same context, and EnsureSchema creates the FTS table up
        // front so later Index or Search calls find it.
        _index = new SongSearchIndex(db);
        _index.EnsureSchema();
    }

    public async Task<Song> AddAsync(Song song, CancellationToken ct = default)
    {
        CcliRules.EnsureCopyright(song);
        _db.Songs.Add(song);
        await _db.SaveChangesAsync(ct);
        // Indexed after saving so the song has its database Id, which becomes the rowid of its
        // search entry.
        _index.Index(song);
        return song;
    }

    public async Task UpdateAsync(Song song, CancellationToken ct = default)
    {
        CcliRules.EnsureCopyright(song);
        song.ModifiedAt = DateTime.UtcNow;
        // A song already tracked by this context has its changes picked up by SaveChangesAsync, so
        // only a detached instance needs Update to attach it as modified.
        if (_db.Entry(song).State == EntityState.Detached)
            _db.Songs.Update(song);
        await _db.SaveChangesAsync(ct);
        _index.Index(song);
    }

    public async Task<int> BulkEditAsync(Func<Song, bool> match, Action<Song> apply,
        CancellationToken ct = default)
    {
        // The match and apply delegates are C# code, so every song is loaded with its blocks and
        // filtered in memory.
        var all = await _db.Songs.Include(s => s.Blocks).ToListAsync(ct);
        var count = 0;
        foreach (var s in all)
        {
            if (!match(s)) continue;
            apply(s);
            CcliRules.EnsureCopyright(s);   // keep the CCLI rules enforced in bulk edits
            s.ModifiedAt = DateTime.UtcNow;
            count++;
        }
        if (count > 0)
        {
            await _db.SaveChangesAsync(ct);
            // Rebuilt from the whole loaded list, not just the changed songs, because Rebuild
            // clears the table first.
            _index.Rebuild(all);
        }
        return count;
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var song = await _db.Songs.Include(s => s.Blocks).FirstOrDefaultAsync(s => s.Id == id, ct);
        if (song is null) return;
        _db.Songs.Remove(song);
        await _db.SaveChangesAsync(ct);
        _index.Remove(id);
    }

    public async Task DeleteAllAsync(CancellationToken ct = default)
    {
        var all = await _db.Songs.ToListAsync(ct);
        _db.Songs.RemoveRange(all);
        await _db.SaveChangesAsync(ct);
        _index.Rebuild(Enumerable.Empty<Song>());
    }

    public async Task<Song?> GetByIdAsync(int id, CancellationToken ct = default) =>
        await _db.Songs.Include(s => s.Blocks).FirstOrDefaultAsync(s => s.Id == id, ct);

    public async Task<Song?> FindByIdentityAsync(string identityKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(identityKey)) return null;
        var all = await _db.Songs.Include(s => s.Blocks).ToListAsync(ct);
        // The identity key is computed in C#, so the comparison runs over all loaded songs rather
        // than in SQL; a blank key has already returned null without a query.
        return all.FirstOrDefault(s => SongIdentity.Key(s) == identityKey);
    }

    /// <summary>
    /// Database side of the loose duplicate check: same CCLI or songbook number,
    /// or, for unnumbered songs, the same normalized title. Returns the existing song so the
    /// caller decides what to do.
    /// </summary>
    public async Task<Song?> FindDuplicateAsync(Song candidate, CancellationToken ct = default)
    {
        if (SongIdentity.HasUniqueCcli(candidate.CcliNumber, out var cc))
        {
            var hit = await _db.Songs.FirstOrDefaultAsync(s => s.CcliNumber == cc, ct);
            if (hit is not null) return hit;
        }

        // Checks run in order and the first hit wins: CCLI number, then songbook plus number, then
        // normalized title only when the candidate has no number.
        var candTitle = Normalize(candidate.Title);
        if (candidate.SongNumber is { } nr && !string.IsNullOrWhiteSpace(candidate.Songbook))
        {
            var hit = await _db.Songs.FirstOrDefaultAsync(
                s => s.SongNumber == nr && s.Songbook == candidate.Songbook, ct);
            if (hit is not null) return hit;
        }
        if (candidate.SongNumber is null)
        {
            // unnumbered: same title (modulo punctuation/case) is the same song
            var all = await _db.Songs.Select(s => new { s.Id, s.Title }).ToListAsync(ct);
            var hit = all.FirstOrDefault(s => Normalize(s.Title) == candTitle);
            if (hit is not null)
                return await _db.Songs.FirstOrDefaultAsync(s => s.Id == hit.Id, ct);
        }
        return null;
    }

    private static string Normalize(string s)
    {
        // Lowercases, drops punctuation and collapses repeated spaces, so "Amazing  Grace!"
        // becomes "amazing grace".
        var chars = s.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c));
        return string.Join(' ', new string(chars.ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static bool TitlesSimilar(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0) return false;
        return a == b || a.Contains(b) || b.Contains(a);
    }

    public async Task<IReadOnlyList<Song>> SearchAsync(string query, int limit = 50,
        CancellationToken ct = default)
    {
        query = (query ?? string.Empty).Trim();
        // A blank or null query lists the first limit songs by number, then title.
        if (query.Length == 0)
            return await _db.Songs.Include(s => s.Blocks).OrderBy(s => s.SongNumber).ThenBy(s => s.Title)
                .Take(limit).ToListAsync(ct);

        // numbers match the songbook number or part of the CCLI number first, then full-text ranked matches
        var ordered = new List<Song>();
        var seen = new HashSet<int>();
        // A numeric query such as 12 first pulls songs numbered 12 and songs whose CCLI number
        // contains 12, ahead of any text hits.
        if (int.TryParse(query, out var number))
        {
            var exact = await _db.Songs.Include(s => s.Blocks)
                .Where(s => s.SongNumber == number ||
                            (s.CcliNumber != null && s.CcliNumber.Contains(query)))
                .OrderBy(s => s.SongNumber).ToListAsync(ct);
            foreach (var s in exact) if (seen.Add(s.Id)) ordered.Add(s);
        }

        var ids = _index.Search(query, limit);
        if (ids.Count > 0)
        {
            var byId = (await _db.Songs.Include(s => s.Blocks).Where(s => ids.Contains(s.Id))
                .ToListAsync(ct)).ToDictionary(s => s.Id);
            // Iterates ids rather than byId to keep the index's rank order; the seen set skips
            // songs already added as numeric matches.
            foreach (var id in ids)
                if (byId.TryGetValue(id, out var s) && seen.Add(s.Id)) ordered.Add(s);
        }

        return ordered.Take(limit).ToList();
    }

    public Task<int> CountAsync(CancellationToken ct = default) => _db.Songs.CountAsync(ct);

    public async Task<IReadOnlyList<Song>> GetAllAsync(CancellationToken ct = default) =>
        await _db.Songs.Include(s => s.Blocks).OrderBy(s => s.SongNumber).ThenBy(s => s.Title)
            .ToListAsync(ct);
}
