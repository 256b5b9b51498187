/*
 * Reads a .sng file: the text is decoded, header lines up to the first "---" fill the song's
 * metadata, and the body is cut into blocks at each "---". Each block is classified by its first
 * line, and its lines get language numbers. The parser collects warnings for an encoding fallback,
 * a missing title, an empty body, unknown markers and blocks longer than one slide can hold, and
 * returns them with the song.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Lanrotor.Core.Presentation;
using Lanrotor.Domain;

namespace Lanrotor.Core.Sng;

/// <summary>
/// Liest SongBeamer-Dateien (.sng): Kopfzeilen „#Schlüssel=Wert" bis zum ersten „---",
/// danach Blöcke (je „---"), „--" ist ein Seitenumbruch im Block. Bei „#LangCount=2"
/// wechseln sich die Zeilen eines Blocks ab: Erstsprache, Übersetzung, …
/// </summary>
public sealed class SngParser
{
    // Zeilen, die wie ein Blockmarker aussehen („Vamp:", „Tag 2"), aber keiner bekannten Art entsprechen.
    private static readonly Regex MarkerLike = new(@"^[\p{L}][\p{L}\-]*(?:\s+\d+)?\s*:$|^[\p{L}][\p{L}\-]*\s+\d+$", RegexOptions.Compiled);

    /// <summary>
    /// Computed once per process from the default display profile, not the active one. Blocks with
    /// more first-language lines than this emergency budget get a LongBlock warning.
    /// </summary>
    private static readonly int SlideLines = SlideBuilder.LineBudget(DisplayProfile.Defaults().ContentHeight).emergency;

    public SngParseResult ParseFile(string path)
    {
        // If the file was not valid UTF-8, the fallback warning is inserted at index 0 so it is
        // listed first.
        string text = SngEncoding.DecodeFile(path, out bool fallback);
        var result = Parse(text, Path.GetFileName(path));
        if (fallback)
            result.Warnings.Insert(0, new ImportWarning(WarningKind.EncodingFallback,
                "Kein gültiges UTF-8 – als Windows-1252 gelesen."));
        return result;
    }

    public SngParseResult Parse(string content, string? sourceFile = null)
    {
        var song = new Song { SourceFile = sourceFile, LangCount = 1 };
        var warnings = new List<ImportWarning>();
        var lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        int i = 0;
        // The loop stops on the first "---" and leaves i on it, so the body loop begins by opening
        // a block. Without any "---", i ends at the last line and the body stays empty.
        for (; i < lines.Length && lines[i].Trim() != "---"; i++)
        {
            var line = lines[i].Trim();
            int eq = line.IndexOf('=');
            // The key lies between "#" and the first "=", so the value may itself contain "=".
            // Lines that are not of this form are ignored.
            if (!line.StartsWith('#') || eq < 0) continue;
            ApplyHeader(song, line[1..eq].Trim(), line[(eq + 1)..].Trim());
        }

        // A file named "Song.sng" without a title gets the title "Song". Without a file name, the
        // placeholder title is used.
        if (string.IsNullOrWhiteSpace(song.Title))
        {
            var stem = string.IsNullOrWhiteSpace(sourceFile) ? "" : Path.GetFileNameWithoutExtension(sourceFile).Trim();
            if (stem.Length > 0)
            {
                song.Title = stem;
                warnings.Add(new ImportWarning(WarningKind.TitleFromFilename, "Kein #Title – Titel aus dem Dateinamen."));
            }
            else
            {
                song.Title = "(ohne Titel)";
                warnings.Add(new ImportWarning(WarningKind.MissingTitle, "Kein Titel gefunden."));
            }
        }

        // Blöcke: jede „---"-Zeile beginnt einen neuen Block.
        var rawBlocks = new List<List<string>>();
        for (; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            // Page breaks "--" and blank lines are discarded, so page structure inside a block is
            // not kept.
            if (line == "---") { rawBlocks.Add(new List<string>()); continue; }
            if (line == "--" || line.Length == 0) continue;   // Seitenumbruch bzw. Leerzeile
            // rawBlocks already has an entry here, because the first line this loop sees is always
            // "---".
            rawBlocks[^1].Add(line);
        }

        // With no "---" the list is empty, and All returns true, so the file reports an empty
        // body.
        if (rawBlocks.All(b => b.Count == 0))
        {
            warnings.Add(new ImportWarning(WarningKind.EmptyBody, "Die Datei enthält keinen Liedtext."));
            return new SngParseResult { Song = song, Warnings = warnings };
        }

        // Empty blocks are skipped, and order comes from the blocks already added, so orders stay
        // consecutive.
        foreach (var raw in rawBlocks.Where(b => b.Count > 0))
        {
            var block = BuildBlock(raw, song.Blocks.Count, song.LangCount, warnings);
            if (block is null) continue;
            song.Blocks.Add(block);
            // Only first-language lines are counted, so a two-language block of 10 lines counts 5.
            int primary = block.Lines.Count(l => l.Language == 1);
            if (primary > SlideLines)
                warnings.Add(new ImportWarning(WarningKind.LongBlock,
                    $"{block.Label} hat {primary} Zeilen – wird auf mehrere Folien verteilt."));
        }
        if (song.Blocks.Count == 0)
            warnings.Add(new ImportWarning(WarningKind.NoBlocks, "Keine Textblöcke erkannt."));
        return new SngParseResult { Song = song, Warnings = warnings };
    }

    /// <summary>
    /// Decides how the first line is handled. A known marker is dropped when more lines follow, a
    /// numbered or refrain-prefixed line is rewritten to its text, and a line that merely looks
    /// like a marker becomes an Unknown block labelled with it. Every other first line stays as
    /// text.
    /// </summary>
    private static SongBlock? BuildBlock(List<string> raw, int order, int langCount, List<ImportWarning> warnings)
    {
        var first = raw[0];
        var r = BlockClassifier.Classify(first, raw.Count > 1);
        var content = raw.ToList();
        var block = new SongBlock { Order = order, Type = r.Type, Number = r.Number, Label = r.Label, RawText = string.Join("\n", raw) };
        if (r.DropFirstLine) content.RemoveAt(0);
        else if (r.RewrittenFirstLine != null) content[0] = r.RewrittenFirstLine;
        else if (MarkerLike.IsMatch(first) && !BlockClassifier.Classify(first, true).DropFirstLine)   // ein erkannter Marker als einzige Zeile bleibt Text
        {
            warnings.Add(new ImportWarning(WarningKind.UnknownBlockMarker, $"Unbekannter Blockmarker „{first}“."));
            block.Type = BlockType.Unknown;
            block.Label = first.TrimEnd(':').Trim();
            if (raw.Count > 1) content.RemoveAt(0);
        }

        for (int k = 0; k < content.Count; k++)
            block.Lines.Add(new SongLine { Text = content[k], Language = langCount > 1 ? k % 2 + 1 : 1 });
        return block.Lines.Count > 0 ? block : null;
    }

    private static void ApplyHeader(Song song, string key, string value)
    {
        // Empty values are ignored, so "#Title=" leaves the title unset and triggers the filename
        // fallback.
        if (value.Length == 0) return;
        // Keys are matched without regard to case. Unknown keys are ignored.
        switch (key.ToLowerInvariant())
        {
            case "title": song.Title = value; break;
            case "titlelang2": song.TitleLang2 = value; break;
            case "otitle": song.OriginalTitle = value; break;
            case "author": song.Author = value; break;
            case "melody": song.Melody = value; break;
            case "translation": song.Translation = value; break;
            case "(c)": song.Copyright = value; break;
            case "natcopyright": song.NatCopyright = value; break;
            case "addcopyrightinfo": song.AddCopyrightInfo = value; break;
            case "rights": song.Rights = value; break;
            case "churchsongid": song.ChurchSongId = value; break;
            case "ccli": song.CcliNumber = value; break;
            case "bible": song.BibleRef = value; break;
            case "keywords": song.Keywords = value; break;
            case "comments": song.Comments = DecodeComments(value); break;
            case "backgroundimage": song.BackgroundImage = value; break;
            case "langcount":
                // Only a positive whole number replaces the default of 1.
                if (int.TryParse(value, out var langs) && langs > 0) song.LangCount = langs;
                break;
            case "fontsize":
                // The invariant culture makes "32.5" parse with a dot on every system locale.
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var size)) song.DefaultFontSize = size;
                break;
            case "songbook":
                // „Feiern & Loben / 123" → Liederbuch und Nummer
                int slash = value.LastIndexOf('/');
                // "Book / 123" gives Songbook "Book" and SongNumber 123. If the part after the
                // last slash is not a number, the whole value stays the songbook; "/ 5" gives
                // number 5 and no songbook.
                if (slash >= 0 && int.TryParse(value[(slash + 1)..].Trim(), out var nr))
                {
                    song.SongNumber = nr;
                    value = value[..slash].Trim();
                }
                song.Songbook = value.Length > 0 ? value : null;
                break;
        }
    }

    /// <summary>SongBeamer speichert Kommentare Base64-kodiert; Klartext bleibt, wie er ist.</summary>
    private static string DecodeComments(string value)
    {
        // The strict decoder throws on invalid UTF-8, so decodable Base64 that is not text stays
        // as written. Plain text that happens to be valid Base64 and valid UTF-8 is returned
        // decoded.
        try { return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(value)); }
        catch (Exception ex) when (ex is FormatException or DecoderFallbackException) { return value; }
    }
}
