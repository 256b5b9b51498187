using System.Text.RegularExpressions;
using Lanrotor.Core.Sng;
using Lanrotor.Domain;

namespace Lanrotor.Core.Ccli;

/// <summary>
/// Liest CCLI-Textexporte (.txt): Titelzeile, durch Leerzeilen getrennte Strophen,
/// Autorzeilen, „CCLI-Liednummer“, CCLI-Lizenznummer und die Copyright-Zeile ab „© …“.
/// </summary>
public sealed class CcliParser
{
    /// <summary>
    /// \D* skips any non-digits after the keyword and at least three digits are required, so "CCLI
    /// Song Number: 7654321" captures "7654321".
    /// </summary>
    private static readonly Regex CcliSong = new(
        @"CCLI[\s\-]*(?:Liednummer|Song\s*(?:No\.?|Number|#)?)\D*(\d{3,})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CcliLicense = new(
        @"CCLI[\s\-]*(?:Lizenznummer|License\s*(?:No\.?|Number|#)?)\D*(\d{3,})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public SngParseResult ParseFile(string path)
    {
        // The detected encoding is discarded; only the decoded text and the bare file name go on
        // to Parse.
        string text = SngEncoding.DecodeFile(path, out _);
        return Parse(text, Path.GetFileName(path));
    }

    public SngParseResult Parse(string content, string? sourceFile = null)
    {
        Song song = new() { SourceFile = sourceFile, LangCount = 1 };
        var warnings = new List<ImportWarning>();
        // CRLF is replaced before lone CR, otherwise each CRLF would become two line breaks and
        // add blank lines.
        string[] allLines = content.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');

        // In Absätze gruppieren: die Titelzeile und jede Strophe ist eine durch Leerzeilen
        // getrennte Gruppe.
        var groups = new List<List<string>>();
        var current = new List<string>();
        foreach (string raw in allLines)
        {
            // Whitespace-only lines close the current group; runs of blank lines never create
            // empty groups.
            if (raw.Trim().Length == 0)
            {
                if (current.Count > 0) { groups.Add(current); current = new List<string>(); }
            }
            else current.Add(raw.TrimEnd());
        }
        if (current.Count > 0) groups.Add(current);

        if (groups.Count == 0)
        {
            warnings.Add(new ImportWarning(WarningKind.EmptyBody, "Leere CCLI-Datei."));
            // With no text at all, the title comes from the file name, e.g. "Song-lyrics.txt" →
            // "Song".
            song.Title = TitleFromFilename(sourceFile) ?? "(ohne Titel)";
            return new SngParseResult { Song = song, Warnings = warnings };
        }

        // Titelgruppe: erste Zeile = Liedtitel.
        song.Title = groups[0][0].Trim();

        // Metadaten-Gruppe finden (enthält CCLI-Liednummer, Copyright o. Ä.).
        int metaIndex = -1;
        // Starts at 1 because group 0 is the title group; its lines after the first are not used.
        for (int i = 1; i < groups.Count; i++)
        {
            if (groups[i].Any(l => CcliSong.IsMatch(l) || l.TrimStart().StartsWith("©") || CcliLicense.IsMatch(l)))
            {
                metaIndex = i; break;
            }
        }
        // Without a metadata group every group after the title is treated as a stanza.
        int stanzaEnd = metaIndex < 0 ? groups.Count : metaIndex;

        // Strophen-Gruppen → SongBlocks.
        int order = 0;
        for (int i = 1; i < stanzaEnd; i++)
        {
            var block = BuildBlock(groups[i], order);
            if (block == null) continue;
            song.Blocks.Add(block);
            // Order is advanced only for kept blocks, so Orders stay contiguous (0, 1, 2) even if
            // a group is skipped.
            order++;
        }

        // Metadaten-Zeilen (alle nachfolgenden Gruppen).
        if (metaIndex >= 0)
        {
            var metaLines = groups.Skip(metaIndex).SelectMany(b => b).ToList();
            string joined = string.Join("\n", metaLines);
            var ccliM = CcliSong.Match(joined);
            if (ccliM.Success) song.CcliNumber = ccliM.Groups[1].Value;
            var licM = CcliLicense.Match(joined);
            // The licence number goes into Comments, replacing whatever Comments held before.
            if (licM.Success) song.Comments = "CCLI-Lizenz " + licM.Groups[1].Value;
            string? copyLine = metaLines.FirstOrDefault(l => l.TrimStart().StartsWith("©"));
            // Leading © signs and spaces are stripped, so "© Example" becomes "Example".
            if (copyLine != null) song.Copyright = copyLine.TrimStart('©', ' ').Trim();

            // Autor: die Zeilen vor der CCLI-Liednummer, ohne ©- und Nutzungszeilen.
            var authorLines = new List<string>();
            foreach (string l in metaLines)
            {
                // Author lines end at the first song-number line; two lines "A" and "B" before it
                // become "A, B".
                if (CcliSong.IsMatch(l)) break;
                string t = l.Trim();
                if (t.Length == 0 || t.StartsWith("©") ||
                    t.StartsWith("Nutzung", StringComparison.OrdinalIgnoreCase)) continue;
                authorLines.Add(t);
            }
            if (authorLines.Count > 0) song.Author = string.Join(", ", authorLines);
        }
        else
        {
            warnings.Add(new ImportWarning(WarningKind.MissingMetadata, "Keine CCLI-Liednummer gefunden."));
        }

        if (song.Blocks.Count == 0)
            warnings.Add(new ImportWarning(WarningKind.NoBlocks, "Keine Textblöcke erkannt."));

        return new SngParseResult { Song = song, Warnings = warnings };
    }

    /// <summary>Strophengruppe → SongBlock (nach dem Zeilenklassifizierer).</summary>
    private static SongBlock? BuildBlock(List<string> raw, int order)
    {
        var nonEmpty = raw.Where(l => l.Trim().Length > 0).ToList();
        if (nonEmpty.Count == 0) return null;
        string firstTrim = nonEmpty[0].Trim();
        bool multi = nonEmpty.Count > 1;
        // The classifier sees the trimmed first line and whether more lines follow, and decides if
        // that line is a header.
        var r = BlockClassifier.Classify(firstTrim, multi);

        // A header line is dropped from the text; otherwise the classifier may supply a rewritten
        // first line instead.
        var contentLines = r.DropFirstLine ? nonEmpty.Skip(1).ToList() : nonEmpty.ToList();
        if (!r.DropFirstLine && r.RewrittenFirstLine != null && contentLines.Count > 0)
            contentLines[0] = r.RewrittenFirstLine;

        var block = new SongBlock
        {
            Order = order,
            Type = r.Type,
            Number = r.Number,
            Label = r.Label,
            RawText = string.Join("\n", raw)
        };
        foreach (string cl in contentLines)
        {
            string t = cl.Trim();
            if (t.Length == 0) continue;
            block.Lines.Add(new SongLine { Text = t, Language = 1 });
        }
        // A group that held only a header line yields no lines and is skipped by returning null.
        return block.Lines.Count > 0 ? block : null;
    }

    /// <summary>Titel als letzte Rückfalloption aus dem Dateinamen
    /// („The Wonderful Story of Love-lyrics.txt" → „The Wonderful Story of Love").</summary>
    private static string? TitleFromFilename(string? sourceFile)
    {
        if (string.IsNullOrWhiteSpace(sourceFile)) return null;
        string stem = Path.GetFileNameWithoutExtension(sourceFile);
        // Removes a trailing "lyrics" with any preceding dashes, underscores or spaces, ignoring
        // case.
        stem = Regex.Replace(stem, @"[-_\s]*lyrics$", "", RegexOptions.IgnoreCase).Trim();
        return stem.Length > 0 ? stem : null;
    }
}
