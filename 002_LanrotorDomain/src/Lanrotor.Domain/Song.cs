/*
 * Holds one song's metadata and its list of blocks, each with text lines. Reading status,
 * responsive reading, songbook match and plain text are computed from these fields on each access,
 * so they follow later edits to the blocks or numbers.
 */
namespace Lanrotor.Domain;

public sealed class Song
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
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

    /// <summary>Tag fuer Anzeige/Editor: "BEFG/CS/B4Y", sonst die Nummer.</summary>
    public string? CcliTag => CcliRules.Tag(CcliNumber);

    public string? BibleRef { get; set; }
    public string? Keywords { get; set; }
    public string? Comments { get; set; }
    public double? DefaultFontSize { get; set; }
    public string? BackgroundImage { get; set; }
    public int LangCount { get; set; } = 1;
    public List<SongBlock> Blocks { get; set; } = new();

    /// <summary>Lesung: Liednummer ab 501 oder manuell als Lesung markiert.</summary>
    public bool IsReading
    {
        get
        {
            // A null SongNumber fails the pattern, so only the manual flag counts then. Number 500
            // gives false and 501 gives true.
            return SongNumber is >= 501 || IsReadingManual;
        }
    }

    /// <summary>
    /// Requires reading status plus at least one line marked as a response in any block.
    /// </summary>
    public bool IsResponsiveReading =>
        IsReading && Blocks.Any(b => b.Lines.Any(l => l.IsResponse));

    /// <summary>
    /// Spaces are stripped and case is ignored before matching, so "Feiern &amp; Loben" also
    /// matches.
    /// </summary>
    public bool IsFromFeiernUndLoben =>
        Songbook is not null && Songbook.Replace(" ", "").Contains("Feiern&Loben", StringComparison.OrdinalIgnoreCase);

    /// <summary>Manuelle Klassifizierung als Lesung.</summary>
    public bool IsReadingManual { get; set; }

    public DateTime ImportedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
    public string? SourceFile { get; set; }

    /// <summary>
    /// Lines of both languages are joined in list order with "\n"; block boundaries are not marked.
    /// </summary>
    public string PlainText =>
        string.Join("\n", Blocks.SelectMany(b => b.Lines).Select(l => l.Text));

    /// <summary>
    /// Example: SongNumber 12 and Title "Lob" give "12 · Lob"; without a number only the title
    /// remains.
    /// </summary>
    public override string ToString() =>
        (SongNumber is not null ? SongNumber + " · " : "") + Title;
}
