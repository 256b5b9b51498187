/*
 * Gives each test its own temporary folder, with helpers for file paths and for database contexts
 * made as at program start, plus a builder for simple songs.
 */
using Lanrotor.Data;
using Lanrotor.Domain;
using Microsoft.Data.Sqlite;

namespace Lanrotor.Tests;

/// <summary>Temporärer Ordner je Test, mit Datenbank wie beim Programmstart (LanrotorDbContextFactory).</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("lanrotor-test-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// Each call opens a new context on the same file, which tests use to force reloads from disk.
    /// </summary>
    public LanrotorDbContext Db(string name = "lanrotor.db") => new LanrotorDbContextFactory(File(name)).Create();

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open, so pools are cleared before deleting.
        // An IOException from a leftover lock is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// Each string array becomes one verse, with Order counted from 0 and Number from 1.
/// </summary>
public static class Songs
{
    /// <summary>Lied mit je einer Strophe pro Textzeilen-Gruppe.</summary>
    public static Song Make(string title, string? ccli = null, int? number = null, string? book = null, params string[][] verses) => new()
    {
        Title = title, CcliNumber = ccli, SongNumber = number, Songbook = book,
        Blocks = verses.Select((lines, i) => new SongBlock
        {
            Order = i, Type = BlockType.Verse, Number = i + 1,
            Lines = lines.Select(t => new SongLine { Text = t }).ToList(),
        }).ToList(),
    };
}
