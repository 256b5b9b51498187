/*
 * Turns a song into an ordered list of slides: a cover slide first, then content slides for each
 * block that still has text. Blocks are filtered to the sung orders and sorted. Each block's lines
 * are then folded into primary/secondary pairs. The pairs are cut into parts, either by
 * leader/response grouping for readings or by an even split sized from the display height. All
 * blocks are split in a first pass before any content slide is built, because progress is counted
 * across every content part of the song.
 */
using Lanrotor.Domain;

namespace Lanrotor.Core.Presentation;

public sealed class SlideBuilder
{
    /// <summary>
    /// A null sungBlockOrders keeps every block, while an empty set keeps none and leaves only the
    /// cover slide. The cover's verse summary is built from the filtered blocks, so it lists only
    /// the verses being sung.
    /// </summary>
    public List<Slide> Build(Song song, DisplayProfile profile, ISet<int>? sungBlockOrders = null, bool showSecondary = true)
    {
        var blocks = song.Blocks
            .Where(b => sungBlockOrders == null || sungBlockOrders.Contains(b.Order))
            .OrderBy(b => b.Order)
            .ToList();
        var slides = new List<Slide> { new() {
            Kind = SlideKind.Cover,
            Title = song.Title,
            SongNumberText = song.IsFromFeiernUndLoben && song.SongNumber.HasValue ? $"Nr. {song.SongNumber}" : null,
            Subtitle = SungVersesSummary(blocks),
            Copyright = BuildCopyright(song),
        }};
        var (primaryBudget, emergencyMax) = LineBudget(profile.ContentHeight);

        var bilingual = song.LangCount > 1;
        var numberBadge = song.IsFromFeiernUndLoben && song.SongNumber.HasValue ? song.SongNumber.Value.ToString() : null;
        var blockSlides = new List<(SongBlock blk, List<List<LyricLine>> raw)>();
        foreach (var blk in blocks)
        {
            var lines = BuildLogicalLines(blk, bilingual, showSecondary);
            if (lines.Count == 0) continue;
            // Readings use max(6, emergencyMax) as their limit. For example, a height of 250 gives
            // an emergency budget of 3, yet readings still allow 6 lines per slide. Songs use the
            // even split with both budgets.
            var raw = song.IsReading ? SplitReading(lines, Math.Max(6, emergencyMax)) : SplitLogical(lines, primaryBudget, emergencyMax);
            blockSlides.Add((blk, raw));
        }
        // The total must be known before any content slide is made, so that Progress rises evenly
        // and ends at exactly 1.0. For example, blocks split into 2, 1 and 2 parts give 0.2, 0.4,
        // 0.6, 0.8 and 1.0.
        var total = blockSlides.Sum(b => b.raw.Count);
        var idx = 0;
        var readingLabel = song.IsReading ? (song.IsResponsiveReading ? "Wechsellesung" : "Lesung") : null;
        foreach (var (blk, raw) in blockSlides)
        {
            var isChorus = blk.Type == BlockType.Chorus;
            for (int part = 0; part < raw.Count; part++)
            {
                idx++;
                var progress = total > 0 ? (double)idx / total : 1.0;
                // Lines, Secondary and LineResponse are parallel lists with one entry per logical
                // line. Secondary holds null where a line has no translation. For readings, the
                // reading label replaces the per-block verse label on every slide.
                slides.Add(new Slide
                {
                    Kind = SlideKind.Content,
                    Lines = raw[part].Select(x => x.Primary).ToList(),
                    Secondary = raw[part].Select(x => x.Secondary).ToList(),
                    IsReading = song.IsReading,
                    LineResponse = raw[part].Select(x => x.Response).ToList(),
                    BlockType = blk.Type,
                    BlockOrder = blk.Order,
                    VerseLabel = readingLabel ?? VerseLabel(blk),
                    SongTitle = song.Title,
                    NumberBadge = numberBadge,
                    PartIndex = part + 1,
                    PartCount = raw.Count,
                    Progress = Math.Clamp(progress, 0.0, 1.0),
                    IsChorusFill = isChorus,
                });
            }
        }
        return slides;
    }

    // Line budget by content height: 1 prim/2 emerg, 2/3, 3/4, 4/6.
    public static (int primary, int emergency) LineBudget(int contentHeight) =>
        contentHeight <= 200 ? (1, 2)
        : contentHeight < 300 ? (2, 3)
        : contentHeight < 400 ? (3, 4)
        : (4, 6);

    // A secondary-language line is attached to the preceding primary line.
    // Unprefixed lines stay monolingual. Blank lines are dropped.
    private readonly record struct LyricLine(string Primary, string? Secondary, bool Response = false);

    /// <summary>
    /// Language-2 lines count as translations only when the song is bilingual; otherwise they
    /// become ordinary primary lines. A translation attaches only if the latest primary line has
    /// none yet. It is dropped when it is a second consecutive translation, comes before any
    /// primary line, or showSecondary is false.
    /// </summary>
    private static List<LyricLine> BuildLogicalLines(SongBlock block, bool bilingual, bool showSecondary)
    {
        var logical = new List<LyricLine>();
        foreach (var ln in block.Lines)
        {
            var text = ln.Text;
            if (text.Length == 0) continue;
            if (bilingual && ln.Language == 2)
            {
                if (showSecondary && logical.Count > 0 && logical[^1].Secondary == null)
                    logical[^1] = logical[^1] with { Secondary = text };
            }
            else
            {
                logical.Add(new LyricLine(text, null, ln.IsResponse));
            }
        }
        return logical;
    }

    /// <summary>
    /// Consecutive lines with the same Response flag form runs. Each leader run is paired with the
    /// response run after it, so a call and its answer stay on one slide. With max 6, a 3+2 pair
    /// fills 5 lines; a following 2+2 pair would make 9, so it starts a new slide. A pair longer
    /// than max is still kept whole.
    /// </summary>
    private static List<List<LyricLine>> SplitReading(List<LyricLine> lines, int max)
    {
        var runs = new List<(bool resp, List<LyricLine> items)>();
        foreach (var ln in lines)
        {
            if (runs.Count == 0 || runs[^1].resp != ln.Response) runs.Add((ln.Response, new List<LyricLine>()));
            runs[^1].items.Add(ln);
        }
        var slides = new List<List<LyricLine>>();
        var cur = new List<LyricLine>();
        int i = 0;
        while (i < runs.Count)
        {
            // A run that opens with a response has no leader, so it gets an empty leader and is
            // consumed as the response half of the pair.
            var leader = !runs[i].resp ? runs[i].items : new List<LyricLine>();
            if (!runs[i].resp) i++;
            var resp = (i < runs.Count && runs[i].resp) ? runs[i].items : new List<LyricLine>();
            if (resp.Count > 0) i++;
            // A leader with no following response is not kept as a unit. It flows line by line,
            // and a new slide starts whenever the current one holds max lines.
            if (resp.Count == 0)
            {
                foreach (var ln in leader)
                {
                    if (cur.Count >= max) { slides.Add(cur); cur = new List<LyricLine>(); }
                    cur.Add(ln);
                }
                continue;
            }
            var groupLen = leader.Count + resp.Count;
            if (cur.Count > 0 && cur.Count + groupLen > max)
            {
                slides.Add(cur);
                cur = new List<LyricLine>();
            }
            cur.AddRange(leader);
            cur.AddRange(resp);
        }
        if (cur.Count > 0) slides.Add(cur);
        // For non-empty input, slides always ends up non-empty, so this fallback applies only to
        // an empty list.
        return slides.Count > 0 ? slides : new List<List<LyricLine>> { lines };
    }

    /// <summary>
    /// A block is kept whole while it fits the emergency budget. Beyond that, the fewest parts of
    /// at most max lines are chosen and the part size is spread across them. Example with max 4 and
    /// emergency 6: 7 lines give parts = ceil(7/4) = 2 and per = ceil(7/2) = 4, so chunks of 4 and
    /// 3.
    /// </summary>
    private static List<List<LyricLine>> SplitLogical(List<LyricLine> lines, int max, int emergencyMax)
    {
        if (lines.Count <= emergencyMax) return new List<List<LyricLine>> { lines };
        int parts = (int)Math.Ceiling(lines.Count / (double)max);
        int per = (int)Math.Ceiling(lines.Count / (double)parts);
        var slides = new List<List<LyricLine>>();
        for (int start = 0; start < lines.Count; start += per) slides.Add(lines.Skip(start).Take(per).ToList());
        return slides;
    }

    // Pure helper kept for unit tests. No widow fix: the even split already
    // keeps each part near 'max' unless 'emergencyMax' forces a few extra lines.
    internal static List<List<string>> SplitIntoSlides(List<string> lines, int max, int emergencyMax)
    {
        // This is the same split as SplitLogical, applied to plain strings. The extra max check
        // only returns early with the single chunk the emergency check would also give, as long as
        // max is not above emergencyMax.
        if (lines.Count <= max) return new List<List<string>> { lines };
        if (lines.Count <= emergencyMax) return new List<List<string>> { lines };
        int parts = (int)Math.Ceiling(lines.Count / (double)max);
        int per = (int)Math.Ceiling(lines.Count / (double)parts);
        var chunks = new List<List<string>>();
        for (int start = 0; start < lines.Count; start += per) chunks.Add(lines.Skip(start).Take(per).ToList());
        return chunks;
    }

    /// <summary>
    /// Any type not listed, Verse included, falls back to the numbered verse label, or to the bare
    /// label when the block has no number.
    /// </summary>
    private static string VerseLabel(SongBlock b) => b.Type switch
    {
        BlockType.Chorus => "Refr.",
        BlockType.Bridge => "Br.",
        BlockType.PreBridge => "Pre-Br.",
        BlockType.PreChorus => "Pre-Refr.",
        BlockType.Intro => "Intro",
        BlockType.Ending => "Schluss",
        BlockType.Part => "Teil",
        _ => b.Number.HasValue ? $"Str. {b.Number}" : "Str."
    };

    /// <summary>
    /// Only numbered verses count. Numbers are de-duplicated and sorted because FormatRanges
    /// expects ascending input, and the empty case is returned as null first, leaving the cover
    /// without a subtitle.
    /// </summary>
    private static string? SungVersesSummary(IReadOnlyList<SongBlock> blocks)
    {
        var nums = blocks.Where(b => b.Type == BlockType.Verse && b.Number.HasValue)
                         .Select(b => b.Number!.Value).Distinct().OrderBy(x => x).ToList();
        if (nums.Count == 0) return null;
        return "Strophen " + FormatRanges(nums);
    }

    /// <summary>
    /// The loop runs one step past the end so that the last run is written out. Runs of three or
    /// more become an en-dash range, and runs of two are listed separately. Example: [1,2,3,5,7,8]
    /// gives "1–3", "5" and "7, 8", joined as 1–3, 5, 7, 8.
    /// </summary>
    internal static string FormatRanges(List<int> nums)
    {
        var parts = new List<string>();
        int start = nums[0], prev = nums[0];
        for (int i = 1; i <= nums.Count; i++)
        {
            if (i < nums.Count && nums[i] == prev + 1) { prev = nums[i]; continue; }
            parts.Add(start == prev ? $"{start}" : prev == start + 1 ? $"{start}, {prev}" : $"{start}–{prev}");
            if (i < nums.Count) start = prev = nums[i];
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Each non-blank credit is collected in a fixed order, labelled credits first, and joined with
    /// a middle dot. The result is null when nothing is present. A songbook reference needs both a
    /// songbook and a number. The two listed tag values are printed as they are; any other tag gets
    /// the CCLI prefix.
    /// </summary>
    private static string? BuildCopyright(Song song)
    {
        var parts = new List<string>();
        void add(string? label, string? val) { if (!string.IsNullOrWhiteSpace(val)) parts.Add(label is null ? val! : $"{label}: {val}"); }
        add("Text", song.Author);
        add("Melodie", song.Melody);
        add("Übersetzung", song.Translation);
        add(null, song.Copyright);
        add(null, song.NatCopyright);
        add(null, song.Rights);
        if (song.Songbook is { } book && song.SongNumber is { } num) add(null, $"{book} Nr. {num}");
        if (song.CcliTag is { } c)
            add(null, c is "BEFG/CS/B4Y" or "lizenzfrei" ? c : "CCLI-Liednummer " + c);
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }
}
