/*
 * Keeps an SQLite FTS5 table whose rowid is the song Id and whose columns hold title, author and
 * plain text. Index replaces one song's row, Remove deletes it and Rebuild clears and refills the
 * table; Search turns free text into a prefix query and returns ids best first. EnsureSchema must
 * run before the other calls.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Lanrotor.Domain;

namespace Lanrotor.Data;

/// <summary>
/// Full-text search over songs: a standalone FTS5
/// table kept in step with the songs. Rebuilt wholesale after bulk edits.
/// </summary>
public sealed class SongSearchIndex
{
    private readonly LanrotorDbContext _db;

    public SongSearchIndex(LanrotorDbContext db) => _db = db;

    public void EnsureSchema() =>
        _db.Database.ExecuteSqlRaw(
            "CREATE VIRTUAL TABLE IF NOT EXISTS SongSearch USING fts5(title, author, body);");

    public void Index(Song song)
    {
        // Deleting before inserting makes Index an upsert, so reindexing a song never leaves two
        // rows for one Id.
        _db.Database.ExecuteSqlRaw("DELETE FROM SongSearch WHERE rowid = {0};", song.Id);
        _db.Database.ExecuteSqlRaw(
            "INSERT INTO SongSearch(rowid, title, author, body) VALUES ({0}, {1}, {2}, {3});",
            song.Id, song.Title ?? string.Empty, song.Author ?? string.Empty, song.PlainText);
    }

    public void Remove(int songId) =>
        _db.Database.ExecuteSqlRaw("DELETE FROM SongSearch WHERE rowid = {0};", songId);

    public void Rebuild(IEnumerable<Song> songs)
    {
        _db.Database.ExecuteSqlRaw("DELETE FROM SongSearch;");
        foreach (var song in songs) Index(song);
    }

    public List<int> Search(string query, int limit)
    {
        var match = ToMatchQuery(query);
        if (match.Length == 0) return new List<int>();

        var ids = new List<int>();
        var conn = (SqliteConnection)_db.Database.GetDbConnection();
        // Opens the shared connection only if it was closed and closes it again in finally,
        // leaving an already open connection as it was.
        var wasClosed = conn.State != System.Data.ConnectionState.Open;
        if (wasClosed) conn.Open();
        try
        {
            using var cmd = conn.CreateCommand();
            // FTS5 rank sorts best matches first, so the ids come back in relevance order.
            cmd.CommandText = "SELECT rowid FROM SongSearch WHERE SongSearch MATCH $q ORDER BY rank LIMIT $n;";
            cmd.Parameters.AddWithValue("$q", match);
            cmd.Parameters.AddWithValue("$n", limit);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) ids.Add(reader.GetInt32(0));
        }
        finally { if (wasClosed) conn.Close(); }
        return ids;
    }

    /// <summary>Turn free text into an FTS5 prefix query: tokens ANDed, each a quoted prefix.</summary>
    private static string ToMatchQuery(string query)
    {
        var sb = new StringBuilder();
        // Only runs of letters and digits survive, so "Amazing grace!" becomes "Amazing"*
        // "grace"*, requiring both prefixes; input with no such characters yields an empty string
        // and Search returns no ids.
        foreach (Match word in Word.Matches(query ?? string.Empty))
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append('"').Append(word.Value).Append("\"*");
        }
        return sb.ToString();
    }

    private static readonly Regex Word = new(@"[\p{L}\p{Nd}]+", RegexOptions.Compiled);
}
