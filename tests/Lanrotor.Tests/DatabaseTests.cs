/*
 * Checks the SQLite-backed song and plan repositories against real database files in temporary
 * folders. The tests cover creating a new file, upgrading a file with an older schema, word and
 * number search, keeping the search index in step with edits and deletes, and duplicate detection.
 * Each test works through SongRepository and PlanRepository only, except the upgrade test, which
 * first writes the old tables with raw SQL.
 */
using Lanrotor.Data;
using Lanrotor.Domain;
using Microsoft.Data.Sqlite;

namespace Lanrotor.Tests;

/// <summary>Job 1 (Start: Datenbank anlegen bzw. alte Datei nachrüsten), Job 2 (Suche), Job 7 (Bearbeiten/Löschen).</summary>
public class DatabaseTests
{
    [Fact]
    public async Task Create_OnNewFile_GivesWorkingLibraryAndPlans()
    {
        using var dir = new TempDir();
        using var db = dir.Db();
        var repo = new SongRepository(db);
        await repo.AddAsync(Songs.Make("Großer Gott", "1234567", verses: [["Großer Gott, wir loben dich"]]));
        await new PlanRepository(db).SaveAsync(new ServicePlan { Name = "Sonntag" });

        Assert.Equal(1, await repo.CountAsync());
        // A word from the lyrics, not from the title, finds the song, so lyrics are indexed on
        // add.
        Assert.Single(await repo.SearchAsync("loben"));
    }

    [Fact]
    public async Task Create_OnOldFile_AddsMissingTablesAndColumns()
    {
        using var dir = new TempDir();
        // The raw connection is closed by its using block before the repository opens the same
        // file.
        using (var conn = new SqliteConnection($"Data Source={dir.File("alt.db")}"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Only the three song tables with the older columns: no plan tables and no
            // IsReadingManual, Comments or IsResponse, which opening through Db must add.
            cmd.CommandText = """
                CREATE TABLE Songs (Id INTEGER PRIMARY KEY AUTOINCREMENT, Title TEXT NOT NULL, Author TEXT, Melody TEXT,
                  Translation TEXT, Copyright TEXT, ChurchSongId TEXT, SongNumber INTEGER, Songbook TEXT, CcliNumber TEXT,
                  LangCount INTEGER NOT NULL, ImportedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL, SourceFile TEXT);
                CREATE TABLE SongBlocks (Id INTEGER PRIMARY KEY AUTOINCREMENT, SongId INTEGER NOT NULL, "Order" INTEGER NOT NULL,
                  Type TEXT NOT NULL, Number INTEGER, Label TEXT, RawText TEXT NOT NULL);
                CREATE TABLE SongLines (Id INTEGER PRIMARY KEY AUTOINCREMENT, BlockId INTEGER NOT NULL, Text TEXT NOT NULL,
                  Language INTEGER NOT NULL, RepeatHint TEXT);
                INSERT INTO Songs (Title, LangCount, ImportedAt, ModifiedAt, SongNumber) VALUES ('Altes Lied', 1, '2020-01-01', '2020-01-01', 7);
                INSERT INTO SongBlocks (SongId, "Order", Type, RawText) VALUES (1, 0, 'Verse', '');
                INSERT INTO SongLines (BlockId, Text, Language) VALUES (1, 'Alte Zeile', 1);
                """;
            cmd.ExecuteNonQuery();
        }

        // Opening the old file must upgrade it while its existing row and line stay readable.
        using var db = dir.Db("alt.db");
        var repo = new SongRepository(db);
        var old = Assert.Single(await repo.GetAllAsync());
        Assert.Equal("Alte Zeile", old.Blocks[0].Lines[0].Text);
        // Saving fields the old schema lacked shows that the added columns exist.
        await repo.AddAsync(new Song { Title = "Lesung", IsReadingManual = true, Comments = "neu",
            Blocks = { new SongBlock { Lines = { new SongLine { Text = "Antwort", IsResponse = true } } } } });
        // CloudKey, IsShared and ImagesJson only round-trip if the plan tables were created with
        // these columns.
        var plan = await new PlanRepository(db).SaveAsync(new ServicePlan { Name = "Plan", CloudKey = "k", IsShared = true,
            Entries = { new PlanEntry { Title = "Bilder", ImagesJson = "[]" } } });

        Assert.Equal(2, await repo.CountAsync());
        // The new response line is found by search, and its song is reported as a responsive
        // reading.
        Assert.True((await repo.SearchAsync("Antwort"))[0].IsResponsiveReading);
        Assert.Equal("k", (await new PlanRepository(db).GetByIdAsync(plan.Id))!.CloudKey);
    }

    [Fact]
    public async Task SearchAsync_ByWordsNumberAndEmptyQuery()
    {
        using var dir = new TempDir();
        using var db = dir.Db();
        var repo = new SongRepository(db);
        await repo.AddAsync(Songs.Make("Großer Gott", "7012345", 12, "Feiern & Loben", ["Großer Gott, wir loben dich"]));
        await repo.AddAsync(Songs.Make("Herr, deine Liebe", null, 140, "Feiern & Loben", ["Herr, deine Liebe ist wie Gras und Ufer"]));
        await repo.AddAsync(Songs.Make("Ohne Nummer", null, null, null, ["Liebe Gott"]));

        // "Ohne Nummer" contains Gott but no word starting with "lob", and the second song has
        // neither word, so only one song has both prefixes.
        Assert.Equal(["Großer Gott"], (await repo.SearchAsync("gott lob")).Select(s => s.Title));   // alle Wörter, als Präfix
        // A bare number matches the song number.
        Assert.Equal(["Herr, deine Liebe"], (await repo.SearchAsync("140")).Select(s => s.Title));
        Assert.Equal(["Großer Gott"], (await repo.SearchAsync("7012")).Select(s => s.Title));     // Teil der CCLI-Nummer
        // A whitespace-only query returns every song; limit cuts the empty query down to two.
        Assert.Equal(3, (await repo.SearchAsync("  ")).Count);
        Assert.Equal(2, (await repo.SearchAsync("", limit: 2)).Count);
    }

    [Fact]
    public async Task UpdateAndDelete_KeepSearchIndexRight()
    {
        using var dir = new TempDir();
        using var db = dir.Db();
        var repo = new SongRepository(db);
        var song = await repo.AddAsync(Songs.Make("Alt", null, null, null, ["Morgenlicht leuchtet"]));
        var other = await repo.AddAsync(Songs.Make("Anderes", null, null, null, ["Abendlicht"]));

        // Changing a line in place and updating must replace the old indexed text.
        song.Blocks[0].Lines[0].Text = "Sonnenaufgang";
        await repo.UpdateAsync(song);
        Assert.Empty(await repo.SearchAsync("Morgenlicht"));
        Assert.Single(await repo.SearchAsync("Sonnenaufgang"));

        // The delete removes the song from both the index and the table, and the other song stays
        // searchable.
        await repo.DeleteAsync(song.Id);
        Assert.Empty(await repo.SearchAsync("Sonnenaufgang"));
        Assert.Null(await repo.GetByIdAsync(song.Id));
        Assert.Single(await repo.SearchAsync("Abendlicht"));
        Assert.Equal(other.Id, (await repo.GetAllAsync()).Single().Id);
    }

    [Fact]
    public async Task FindDuplicateAsync_ByCcliBookNumberOrTitleOfUnnumbered()
    {
        using var dir = new TempDir();
        using var db = dir.Db();
        var repo = new SongRepository(db);
        await repo.AddAsync(Songs.Make("Way Maker", "7115744"));
        await repo.AddAsync(Songs.Make("Nummernlied", "1234567", 5, "Buch"));   // mit CCLI-Nummer: Nummer+Buch findet es trotzdem
        await repo.AddAsync(Songs.Make("Herr, bleib!"));

        // The song number still matches when the candidate carries text in front of the digits.
        Assert.Equal("Way Maker", (await repo.FindDuplicateAsync(Songs.Make("Anders", "CCLI 7115744")))?.Title);
        Assert.Equal("Nummernlied", (await repo.FindDuplicateAsync(Songs.Make("x", null, 5, "Buch")))?.Title);
        // Without a number, the title matches regardless of case and punctuation; once the
        // candidate has a number and book, the unnumbered song is no longer found by title.
        Assert.Equal("Herr, bleib!", (await repo.FindDuplicateAsync(Songs.Make("herr bleib")))?.Title);
        Assert.Null(await repo.FindDuplicateAsync(Songs.Make("herr bleib", null, 6, "Buch")));
    }
}
