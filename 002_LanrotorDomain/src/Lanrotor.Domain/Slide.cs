/*
 * Describes one rendered slide: a cover, content or image slide. Content slides carry primary
 * lines with optional per-line secondary-language lines and response flags. Media, image and cover
 * fields sit alongside them. Derived properties build the visible line order, a preview string and
 * a navigation label from these values on each access.
 */
namespace Lanrotor.Domain;

public sealed class Slide
{
    public SlideKind Kind { get; init; }
    public IReadOnlyList<string> Lines { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Secondary { get; init; } = Array.Empty<string>();
    public IReadOnlyList<bool> LineResponse { get; init; } = Array.Empty<bool>();
    public bool IsReading { get; init; }

    /// <summary>Lesungsstil: Größe der Vorleser-Zeilen.</summary>
    public double ReadingLeadSize { get; set; }
    /// <summary>Lesungsstil: Größe der Antwort-Zeilen.</summary>
    public double ReadingRespSize { get; set; }

    /// <summary>
    /// Counts as bilingual only if at least one secondary entry has visible text, so a list of
    /// blanks means no second language.
    /// </summary>
    public bool HasSecondary => Secondary.Any(s => !string.IsNullOrWhiteSpace(s));

    /// <summary>Alle sichtbaren Zeilen in Anzeigereihenfolge (Text + Zweitsprache).</summary>
    public IReadOnlyList<string> VisualLines
    {
        get
        {
            // The capacity covers the worst case of one secondary line after every primary line.
            var list = new List<string>(Lines.Count * 2);
            for (int i = 0; i < Lines.Count; i++)
            {
                list.Add(Lines[i]);
                // Secondary may be shorter than Lines, and blank entries are skipped. Secondary
                // entries past Lines.Count are never shown. Example: Lines ["A","B"] and Secondary
                // ["a",""] give ["A","a","B"].
                if (i < Secondary.Count && !string.IsNullOrWhiteSpace(Secondary[i]))
                    list.Add(Secondary[i]);
            }
            return list;
        }
    }

    public BlockType? BlockType { get; init; }
    public string? VerseLabel { get; init; }
    public string? SongTitle { get; init; }
    public string? NumberBadge { get; init; }
    public int PartIndex { get; init; }
    public int PartCount { get; init; }
    public double Progress { get; init; }
    public bool IsChorusFill { get; init; }

    /// <summary>Position des Blocks innerhalb des Songs; -1 = nicht gesetzt.</summary>
    public int BlockOrder { get; init; } = -1;

    // Bilder
    public byte[]? ImageData { get; init; }

    // Medien (Videos/Clips beliebigen Formats)
    public string? MediaPath { get; init; }
    public int MediaKind { get; init; }
    /// <summary>
    /// A path alone is not enough; MediaKind must also be positive.
    /// </summary>
    public bool HasMedia => !string.IsNullOrEmpty(MediaPath) && MediaKind > 0;
    public bool MediaLoop { get; init; }
    public string? MediaPresentationHash { get; init; }
    public int MediaSlideIndex { get; init; } = -1;

    // Cover
    public string? Title { get; init; }
    public string? Subtitle { get; init; }
    public string? SongNumberText { get; init; }
    public string? Copyright { get; init; }

    /// <summary>
    /// Cover slides show their title; other slides show all primary lines joined with " / ".
    /// </summary>
    public string PreviewText => Kind == SlideKind.Cover
        ? $"[Cover] {Title}"
        : string.Join(" / ", Lines);

    public string NavLabel
    {
        get
        {
            if (Kind == SlideKind.Cover) return "Cover";
            var lab = string.IsNullOrEmpty(VerseLabel) ? "Folie" : VerseLabel;
            // Example: VerseLabel "V1", PartIndex 2, PartCount 3 gives "V1 · 2/3". A single part
            // gives just "V1", and an empty label falls back to "Folie".
            return PartCount > 1 ? $"{lab} · {PartIndex}/{PartCount}" : lab;
        }
    }
}
