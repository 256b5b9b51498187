/*
 * Defines the JSON shape of a backup, a manifest plus one flat record per song with its blocks and
 * lines, and converts it to and from the domain Song. ToDto flattens a Song with blocks sorted by
 * Order, and Serialize/Deserialize turn BackupData into compact UTF-8 JSON and back. On restore,
 * FromDto and ApplyDtoTo overwrite every mapped field and replace all blocks, while MergeDtoInto
 * only fills gaps in an existing song.
 */
using System.Text.Json;
using Lanrotor.Domain;

namespace Lanrotor.Core.Backup;

public sealed class BackupManifest
{
    public int FormatVersion { get; set; } = 1;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string App { get; set; } = "";
    public int SongCount { get; set; }
}

public sealed class BackupData
{
    public BackupManifest Manifest { get; set; } = new();
    public List<SongDto> Songs { get; set; } = new();
}

public sealed class SongDto
{
    public string Identity { get; set; } = "";
    public string Title { get; set; } = "";
    public string? TitleLang2 { get; set; }
    public string? OriginalTitle { get; set; }
    public string? Author { get; set; }
    public string? Melody { get; set; }
    public string? Translation { get; set; }
    public string? Copyright { get; set; }
    public string? NatCopyright { get; set; }
    public string? AddCopyrightInfo { get; set; }
    public string? Rights { get; set; }
    public string? ChurchSongId { get; set; }
    public int? SongNumber { get; set; }
    public string? Songbook { get; set; }
    public string? CcliNumber { get; set; }
    public string? BibleRef { get; set; }
    public string? Keywords { get; set; }
    public string? Comments { get; set; }
    public int LangCount { get; set; } = 1;
    public double? DefaultFontSize { get; set; }
    public string? BackgroundImage { get; set; }
    public bool IsReadingManual { get; set; }
    public string? SourceFile { get; set; }
    public List<BlockDto> Blocks { get; set; } = new();
}

public sealed class BlockDto
{
    public int Order { get; set; }
    public string Type { get; set; } = "Verse";
    public int? Number { get; set; }
    public string? Label { get; set; }
    public List<LineDto> Lines { get; set; } = new();
}

public sealed class LineDto
{
    public string Text { get; set; } = "";
    public string? RepeatHint { get; set; }
    public int Language { get; set; } = 1;
    public bool IsResponse { get; set; }
}

public static class BackupModels
{
    /// <summary>
    /// Whitespace-only counts as empty, so a title of "  " is replaced during a merge.
    /// </summary>
    internal static bool Empty(string? s) => string.IsNullOrWhiteSpace(s);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static byte[] Serialize(BackupData data) => JsonSerializer.SerializeToUtf8Bytes(data, Json);

    /// <summary>
    /// A JSON document that is just null yields an empty BackupData instead of null; malformed JSON
    /// still throws from the serializer.
    /// </summary>
    public static BackupData Deserialize(byte[] json) =>
        JsonSerializer.Deserialize<BackupData>(json, Json) ?? new BackupData();

    /// <summary>Ergänzt in <paramref name="song"/> nur leere Felder und fehlende
    /// Textblöcke aus <paramref name="d"/>; nichts geht verloren. Bei einer Änderung wird
    /// <see cref="Song.ModifiedAt"/> gesetzt. Liefert <c>true</c>, wenn sich etwas geändert hat.</summary>
    public static bool MergeDtoInto(Song song, SongDto d)
    {
        // Captured and set by the local function Take, so every Take call below can flag a change.
        bool changed = false;
        // Title is non-nullable and handled inline, but follows the same rule as Take: only an
        // empty value is replaced, and only by a non-empty one.
        if (Empty(song.Title) && !Empty(d.Title)) { song.Title = d.Title; changed = true; }
        Take(() => song.TitleLang2, v => song.TitleLang2 = v, d.TitleLang2);
        Take(() => song.OriginalTitle, v => song.OriginalTitle = v, d.OriginalTitle);
        Take(() => song.Author, v => song.Author = v, d.Author);
        Take(() => song.Melody, v => song.Melody = v, d.Melody);
        Take(() => song.Translation, v => song.Translation = v, d.Translation);
        Take(() => song.Copyright, v => song.Copyright = v, d.Copyright);
        Take(() => song.NatCopyright, v => song.NatCopyright = v, d.NatCopyright);
        Take(() => song.AddCopyrightInfo, v => song.AddCopyrightInfo = v, d.AddCopyrightInfo);
        Take(() => song.Rights, v => song.Rights = v, d.Rights);
        Take(() => song.ChurchSongId, v => song.ChurchSongId = v, d.ChurchSongId);
        Take(() => song.Songbook, v => song.Songbook = v, d.Songbook);
        Take(() => song.CcliNumber, v => song.CcliNumber = v, d.CcliNumber);
        Take(() => song.BibleRef, v => song.BibleRef = v, d.BibleRef);
        Take(() => song.Keywords, v => song.Keywords = v, d.Keywords);
        Take(() => song.Comments, v => song.Comments = v, d.Comments);
        Take(() => song.BackgroundImage, v => song.BackgroundImage = v, d.BackgroundImage);
        // For numeric fields only null counts as empty; a stored 0 is kept. LangCount,
        // IsReadingManual and SourceFile are not merged at all.
        if (song.SongNumber == null && d.SongNumber != null) { song.SongNumber = d.SongNumber; changed = true; }
        if (song.DefaultFontSize == null && d.DefaultFontSize != null)
        { song.DefaultFontSize = d.DefaultFontSize; changed = true; }

        // Blocks are all or nothing: a song with 2 blocks stays at 2 even if the backup has 5,
        // because lines are never merged block by block.
        if (song.Blocks.Count == 0 && d.Blocks.Count > 0)
        {
            foreach (var bd in d.Blocks.OrderBy(x => x.Order))
            {
                var block = new SongBlock
                {
                    Order = bd.Order,
                    Type = Enum.TryParse<BlockType>(bd.Type, out var t) ? t : BlockType.Verse,
                    Number = bd.Number,
                    Label = bd.Label
                };
                foreach (var l in bd.Lines)
                    block.Lines.Add(new SongLine
                    {
                        Text = l.Text, RepeatHint = l.RepeatHint, Language = l.Language, IsResponse = l.IsResponse
                    });
                song.Blocks.Add(block);
            }
            changed = true;
        }

        // ModifiedAt moves only when at least one field or the block list was actually filled.
        if (changed) song.ModifiedAt = DateTime.UtcNow;
        return changed;

        // Reads the current value through get, writes through set only if the song side is empty
        // and the backup side is not.
        void Take(Func<string?> get, Action<string?> set, string? val)
        {
            if (Empty(get()) && !Empty(val)) { set(val); changed = true; }
        }
    }

    /// <summary>
    /// Identity is computed by SongIdentity.Key and only written here; FromDto and ApplyDtoTo never
    /// read it back. Type is stored as the enum name so that Enum.TryParse can restore it.
    /// </summary>
    public static SongDto ToDto(Song s) => new()
    {
        Identity = SongIdentity.Key(s),
        Title = s.Title,
        TitleLang2 = s.TitleLang2,
        OriginalTitle = s.OriginalTitle,
        Author = s.Author,
        Melody = s.Melody,
        Translation = s.Translation,
        Copyright = s.Copyright,
        NatCopyright = s.NatCopyright,
        AddCopyrightInfo = s.AddCopyrightInfo,
        Rights = s.Rights,
        ChurchSongId = s.ChurchSongId,
        SongNumber = s.SongNumber,
        Songbook = s.Songbook,
        CcliNumber = s.CcliNumber,
        BibleRef = s.BibleRef,
        Keywords = s.Keywords,
        Comments = s.Comments,
        LangCount = s.LangCount,
        DefaultFontSize = s.DefaultFontSize,
        BackgroundImage = s.BackgroundImage,
        IsReadingManual = s.IsReadingManual,
        SourceFile = s.SourceFile,
        Blocks = s.Blocks.OrderBy(b => b.Order).Select(b => new BlockDto
        {
            Order = b.Order, Type = b.Type.ToString(), Number = b.Number, Label = b.Label,
            Lines = b.Lines.Select(l => new LineDto
            {
                Text = l.Text, RepeatHint = l.RepeatHint, Language = l.Language, IsResponse = l.IsResponse
            }).ToList()
        }).ToList()
    };

    public static Song FromDto(SongDto d)
    {
        var song = new Song();
        // The new Song starts from its defaults, and every mapped field is then overwritten from
        // the DTO.
        ApplyDtoTo(song, d);
        return song;
    }

    /// <summary>
    /// Unlike MergeDtoInto this overwrites unconditionally, nulls included, and sets ModifiedAt
    /// even when nothing differs.
    /// </summary>
    public static void ApplyDtoTo(Song song, SongDto d)
    {
        song.Title = d.Title;
        song.TitleLang2 = d.TitleLang2;
        song.OriginalTitle = d.OriginalTitle;
        song.Author = d.Author;
        song.Melody = d.Melody;
        song.Translation = d.Translation;
        song.Copyright = d.Copyright;
        song.NatCopyright = d.NatCopyright;
        song.AddCopyrightInfo = d.AddCopyrightInfo;
        song.Rights = d.Rights;
        song.ChurchSongId = d.ChurchSongId;
        song.SongNumber = d.SongNumber;
        song.Songbook = d.Songbook;
        song.CcliNumber = d.CcliNumber;
        song.BibleRef = d.BibleRef;
        song.Keywords = d.Keywords;
        song.Comments = d.Comments;
        song.LangCount = d.LangCount;
        song.DefaultFontSize = d.DefaultFontSize;
        song.BackgroundImage = d.BackgroundImage;
        song.IsReadingManual = d.IsReadingManual;
        song.SourceFile = d.SourceFile;
        song.ModifiedAt = DateTime.UtcNow;
        // Cleared first so that applying a DTO to an existing song replaces its blocks instead of
        // appending duplicates.
        song.Blocks.Clear();
        foreach (var b in d.Blocks.OrderBy(x => x.Order))
        {
            var block = new SongBlock
            {
                Order = b.Order,
                Type = Enum.TryParse<BlockType>(b.Type, out var t) ? t : BlockType.Verse,
                Number = b.Number,
                Label = b.Label
            };
            foreach (var l in b.Lines)
                block.Lines.Add(new SongLine
                {
                    Text = l.Text, RepeatHint = l.RepeatHint, Language = l.Language, IsResponse = l.IsResponse
                });
            song.Blocks.Add(block);
        }
    }
}
