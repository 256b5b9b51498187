/*
 * Exercises the import paths that turn text into songs. These are the export-text parser, the SNG
 * folder importer with its duplicate modes, SNG byte decoding, classification of first lines, the
 * free-text lyric parser for new songs and readings, and bulk verse numbering. Parsed songs are
 * stored through SongRepository in temporary databases, so the tests also cover duplicate lookup
 * and persistence. SyncProgress at the end collects the importer's progress reports synchronously.
 */
using System.Text;
using Lanrotor.Core.Ccli;
using Lanrotor.Core.Import;
using Lanrotor.Core.Sng;
using Lanrotor.Data;
using Lanrotor.Domain;

namespace Lanrotor.Tests;

/// <summary>Job 3 (SNG-Ordner), Job 4 (CCLI-Dateien), Job 6 (Neues Lied), Job 18 (Strophen nummerieren).</summary>
public class ImportTests
{
    private const string SongSelectText = """
        Way Maker

        Vers 1
        You are here moving in our midst
        I worship You

        Chorus
        Way maker miracle worker
        Promise keeper

        2. Even when I don't see it
        You're working

        Osinachi Kalu Okoro Egbu
        CCLI-Liednummer 7115744
        © 2016 Integrity Music Europe
        Nutzung ausschließlich im Rahmen der SongSelect-Nutzungsbedingungen.
        CCLI-Lizenznummer 123456
        """;

    [Fact]
    public async Task CcliFile_IsParsedAddedAndFoundAsDuplicate()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("Way Maker-lyrics.txt"), SongSelectText, Encoding.UTF8);
        // ParseFile reads from disk and Parse later reads the same text under another name; both
        // must give a song that the repository treats as a duplicate.
        var parse = new CcliParser().ParseFile(dir.File("Way Maker-lyrics.txt"));
        var song = parse.Song;

        Assert.Empty(parse.Warnings);
        Assert.Equal("Way Maker", song.Title);
        Assert.Equal("7115744", song.CcliNumber);
        Assert.Equal("Osinachi Kalu Okoro Egbu", song.Author);
        Assert.Equal("2016 Integrity Music Europe", song.Copyright);
        Assert.Equal("CCLI-Lizenz 123456", song.Comments);
        // The line "2. Even when..." opens verse 2, and the number is removed from its text.
        Assert.Equal([(BlockType.Verse, (int?)1), (BlockType.Chorus, null), (BlockType.Verse, 2)],
            song.Blocks.Select(b => (b.Type, b.Number)));
        Assert.Equal(["You are here moving in our midst", "I worship You"], song.Blocks[0].Lines.Select(l => l.Text));
        Assert.Equal("Even when I don't see it", song.Blocks[2].Lines[0].Text);

        using var db = dir.Db();
        var repo = new SongRepository(db);
        await repo.AddAsync(song);
        var again = new CcliParser().Parse(SongSelectText, "kopie.txt").Song;
        Assert.Equal(song.Id, (await repo.FindDuplicateAsync(again))?.Id);
    }

    [Fact]
    public void CcliParser_WarnsOnEmptyFileAndMissingNumber()
    {
        // With only whitespace the body is empty, and the title falls back to the file name
        // without its "-lyrics.txt" ending.
        var empty = new CcliParser().Parse("  \n\n", "Amazing Grace-lyrics.txt");
        Assert.Equal(WarningKind.EmptyBody, Assert.Single(empty.Warnings).Kind);
        Assert.Equal("Amazing Grace", empty.Song.Title);

        // Lyrics without a song number give one metadata warning and still one block; a number
        // without lyrics gives only the no-blocks warning.
        var noNumber = new CcliParser().Parse("Titel\n\nZeile eins\nZeile zwei\n");
        Assert.Equal(WarningKind.MissingMetadata, Assert.Single(noNumber.Warnings).Kind);
        Assert.Single(noNumber.Song.Blocks);

        var noBlocks = new CcliParser().Parse("Titel\n\nCCLI-Liednummer 1234\n");
        Assert.Equal(WarningKind.NoBlocks, Assert.Single(noBlocks.Warnings).Kind);
    }

    private static void WriteSngFolder(TempDir dir)
    {
        // Bilingual file, UTF-8 with BOM: lines alternate between the two languages, the songbook
        // field holds book and number split by a slash, and Comments is base64.
        File.WriteAllText(dir.File("a-zweisprachig.sng"), """
            #LangCount=2
            #Title=Großer Gott
            #Author=Ignaz Franz
            #Songbook=Feiern & Loben / 123
            #CCLI=1234567
            #Comments=SGFsbG8gV2VsdA==
            ---
            Verse 1
            Großer Gott, wir loben dich
            Holy God, we praise thy name
            Herr, wir preisen deine Stärke
            Lord of all, we bow before thee
            ---
            Chorus
            Heilig, heilig
            Holy, holy
            """, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        // Code page 1252 is not available in .NET without registering this provider, and
        // GetEncoding(1252) needs it.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Bytes that are not UTF-8 trigger the encoding fallback warning, and a Comments value
        // that is not base64 must be kept as written.
        File.WriteAllText(dir.File("b-ansi.sng"), "#Title=Bäume\n#Comments=kein base64!\n---\nGrüne Bäume\n", Encoding.GetEncoding(1252));
        // No title, so the file name is used; "--" inside a block is joined back into one block,
        // "Vamp:" is an unknown marker, and the last block has only a marker line.
        File.WriteAllText(dir.File("c-umbruch.sng"), "#Songbook=Gemeindelieder\n---\nStrophe 1\neins\nzwei\n--\ndrei\n---\nRefrain\nkehrt wieder\n---\nVamp:\nnoch einmal\n---\nStrophe 2\n");
        // A header without a body; this file's import is expected to fail.
        File.WriteAllText(dir.File("d-kaputt.sng"), "#Title=Kaputt\n");
    }

    [Fact]
    public async Task SngFolder_ImportsInEachDuplicateMode()
    {
        using var dir = new TempDir();
        WriteSngFolder(dir);
        using var db = dir.Db();
        var repo = new SongRepository(db);
        var importer = new SongImporter(repo, new SngParser());
        var files = Directory.GetFiles(dir.Path, "*.sng").OrderBy(f => f).ToList();
        var seen = new List<ImportItemResult>();

        // SyncProgress calls seen.Add straight away, so all four results are present once the call
        // returns.
        var first = await importer.ImportFilesAsync(files, DuplicateResolution.Skip, new SyncProgress<ImportItemResult>(seen.Add));
        Assert.Equal(4, seen.Count);
        Assert.Equal("SNG-Import: 3 neu, 0 aktualisiert, 0 übersprungen, 1 fehlgeschlagen (von 4).", first.ToString());
        Assert.Contains("keinen Liedtext", first.Items.Single(i => i.Outcome == ImportOutcome.Failed).Error);

        var all = await repo.GetAllAsync();
        var gott = all.Single(s => s.Title == "Großer Gott");
        // "Feiern & Loben / 123" is split into book and number, and the base64 comment comes back
        // decoded.
        Assert.Equal(("Feiern & Loben", (int?)123, "1234567", "Hallo Welt", 2), (gott.Songbook, gott.SongNumber, gott.CcliNumber, gott.Comments, gott.LangCount));
        // The four lines of the first block alternate between language 1 and 2 in file order.
        Assert.Equal([1, 2, 1, 2], gott.Blocks[0].Lines.Select(l => l.Language));
        Assert.Equal(BlockType.Chorus, gott.Blocks[1].Type);
        var baeume = all.Single(s => s.Title == "Bäume");
        Assert.Equal(("Grüne Bäume", "kein base64!"), (baeume.Blocks[0].Lines[0].Text, baeume.Comments));
        Assert.Contains(first.Items, i => i.Warnings.Any(w => w.Kind == WarningKind.EncodingFallback));
        var umbruch = all.Single(s => s.Title == "c-umbruch");
        Assert.Equal(["eins", "zwei", "drei"], umbruch.Blocks[0].Lines.Select(l => l.Text));
        Assert.Equal([BlockType.Verse, BlockType.Chorus, BlockType.Unknown, BlockType.Verse], umbruch.Blocks.Select(b => b.Type));
        Assert.Equal("Strophe 2", umbruch.Blocks[3].Label);   // erkannter Marker als einzige Zeile
        Assert.Contains(first.Items, i => i.Warnings.Any(w => w.Kind == WarningKind.TitleFromFilename));
        Assert.Contains(first.Items, i => i.Warnings.Any(w => w.Kind == WarningKind.UnknownBlockMarker));

        // The changed author leaves the first file a duplicate of its stored song.
        File.WriteAllText(files[0], File.ReadAllText(files[0]).Replace("Ignaz Franz", "I. Franz"));
        // Skip leaves the song alone, Update overwrites it under the same id with two blocks, and
        // AddAnyway stores a second copy, taking the count from three to four.
        var skip = await importer.ImportFilesAsync(files.Take(1), DuplicateResolution.Skip);
        Assert.Equal(ImportOutcome.Skipped, skip.Items[0].Outcome);
        var update = await importer.ImportFilesAsync(files.Take(1), DuplicateResolution.Update);
        Assert.Equal(ImportOutcome.Updated, update.Items[0].Outcome);
        var updated = await repo.GetByIdAsync(gott.Id);
        Assert.Equal(("I. Franz", 2), (updated!.Author, updated.Blocks.Count));
        var add = await importer.ImportFilesAsync(files.Take(1), DuplicateResolution.AddAnyway);
        Assert.Equal(ImportOutcome.Added, add.Items[0].Outcome);
        Assert.Equal(4, await repo.CountAsync());
    }

    [Fact]
    public void SngEncoding_HonoursByteOrderMarksAndFallsBackTo1252()
    {
        // UTF-16 with either BOM and plain UTF-8 decode without the flag; bytes that are not valid
        // UTF-8 fall back to 1252 and set it.
        Assert.Equal(("Größe", false), (SngEncoding.Decode([0xFF, 0xFE, .. Encoding.Unicode.GetBytes("Größe")], out var le), le));
        Assert.Equal(("Größe", false), (SngEncoding.Decode([0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes("Größe")], out var be), be));
        Assert.Equal(("Größe", false), (SngEncoding.Decode(Encoding.UTF8.GetBytes("Größe"), out var utf8), utf8));
        Assert.Equal(("Größe", true), (SngEncoding.Decode([0x47, 0x72, 0xF6, 0xDF, 0x65], out var ansi), ansi));
    }

    /// <summary>
    /// multi says whether the block has more lines. A lone marker is dropped only when other lines
    /// follow, text after a colon or "2)" becomes the rewritten first line, and a plain line
    /// defaults to an unnumbered verse.
    /// </summary>
    [Theory]
    [InlineData("Pre-Chorus:", true, BlockType.PreChorus, null, true, null)]
    [InlineData("Strophe 3", true, BlockType.Verse, 3, true, null)]
    [InlineData("Refrain", false, BlockType.Chorus, null, false, null)]      // einzige Zeile bleibt Text
    [InlineData("2) Text der Strophe", true, BlockType.Verse, 2, false, "Text der Strophe")]
    [InlineData("Refrain: Halleluja", true, BlockType.Chorus, null, false, "Halleluja")]
    [InlineData("Herr, erbarme dich", true, BlockType.Verse, null, false, null)]
    public void BlockClassifier_MarkersAndNumberedLines(string line, bool multi, BlockType type, int? number, bool drop, string? rewritten)
    {
        var r = BlockClassifier.Classify(line, multi);
        Assert.Equal((type, number, drop, rewritten), (r.Type, r.Number, r.DropFirstLine, r.RewrittenFirstLine));
    }

    [Fact]
    public void LyricTextParser_SplitsSongBlocksAndReadingResponses()
    {
        // One or more blank lines separate blocks, and Order counts up from 0.
        var song = LyricTextParser.Parse("1. Erste Zeile\nzweite Zeile\n\nRefrain:\nKehrvers\n\n\nBridge\nBrücke", reading: false);
        Assert.Equal([(BlockType.Verse, (int?)1), (BlockType.Chorus, null), (BlockType.Bridge, null)], song.Select(b => (b.Type, b.Number)));
        Assert.Equal(["Erste Zeile", "zweite Zeile"], song[0].Lines.Select(l => l.Text));
        Assert.Equal(["Kehrvers"], song[1].Lines.Select(l => l.Text));
        Assert.Equal([0, 1, 2], song.Select(b => b.Order));

        // In reading mode, lines indented with a tab or spaces become responses and are stored
        // without the indent.
        var reading = LyricTextParser.Parse("Der Herr ist mein Hirte,\n\tmir wird nichts mangeln.\n\nEr weidet mich\n  auf grüner Aue.", reading: true);
        Assert.Equal(2, reading.Count);
        Assert.Equal([false, true], reading[0].Lines.Select(l => l.IsResponse));
        Assert.Equal("auf grüner Aue.", reading[1].Lines[1].Text);
    }

    [Fact]
    public async Task BulkEdit_NumbersVersesWithVerseNumbering()
    {
        using var dir = new TempDir();
        using var db = dir.Db();
        var repo = new SongRepository(db);
        var song = new Song { Title = "Ohne Nummern", Blocks =
        {
            new SongBlock { Order = 0, Type = BlockType.Verse, Lines = { new SongLine { Text = "a" } } },
            new SongBlock { Order = 1, Type = BlockType.Chorus, Lines = { new SongLine { Text = "r" } } },
            new SongBlock { Order = 2, Type = BlockType.Verse, Lines = { new SongLine { Text = "b" } } },
        } };
        await repo.AddAsync(song);
        await repo.AddAsync(Songs.Make("Schon nummeriert", null, null, null, ["x"]));

        // NeedsNumbering picks the songs and Apply edits them; the result counts changed songs, so
        // the already numbered one is left out.
        int changed = await repo.BulkEditAsync(VerseNumbering.NeedsNumbering, VerseNumbering.Apply);

        Assert.Equal(1, changed);
        // A new context reads from the file, so the checks see stored data rather than tracked
        // objects.
        using var fresh = dir.Db();
        var stored = await new SongRepository(fresh).GetByIdAsync(song.Id);
        // Verses are numbered in order past the chorus, 1 and 2 with matching labels; afterwards
        // the predicate is false, so a second run changes nothing.
        Assert.Equal([(BlockType.Verse, (int?)1, "Strophe 1"), (BlockType.Chorus, null, null), (BlockType.Verse, 2, "Strophe 2")],
            stored!.Blocks.OrderBy(b => b.Order).Select(b => (b.Type, b.Number, b.Label)));
        Assert.False(VerseNumbering.NeedsNumbering(stored));
    }
}

/// <summary>IProgress ohne SynchronizationContext: meldet sofort im selben Thread.</summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
