/*
 * Derives a block's type, number and label from its first line by trying three patterns in turn: a
 * pure marker line, a numbered text line, a text line starting with refrain or chorus. If none
 * matches, the block is an unnumbered verse. The result also tells the caller whether to drop the
 * first line or to replace it with the text after the prefix. LabelFor gives the display name used
 * here and by the verse renumbering.
 */
using System.Text.RegularExpressions;
using Lanrotor.Domain;

namespace Lanrotor.Core.Sng;

/// <summary>Art eines Textblocks, abgeleitet aus seiner ersten Zeile.</summary>
public sealed record BlockClassification(BlockType Type, int? Number, string? Label,
    bool DropFirstLine, string? RewrittenFirstLine);

/// <summary>
/// Erkennt Blockmarker, wie CCLI und SongBeamer sie schreiben („Strophe 2", „Chorus", „Pre-Refrain:",
/// „1.") und Textzeilen mit vorangestellter Strophennummer („1. Text", „Refrain: Text").
/// </summary>
public static class BlockClassifier
{
    /// <summary>
    /// The whole line must match. It is either a known kind word with an optional number, such as
    /// "Strophe 2" or "Pre-Chorus:", or a bare number followed by "." or ")", such as "3)". A colon
    /// at the end is optional.
    /// </summary>
    private static readonly Regex Marker = new(
        @"^(?:(?<kind>strophe|vers|verse|refrain|chorus|pre-?refrain|pre-?chorus|bridge|pre-?bridge|intro|schluss|ending|coda|teil|part|misc)\s*(?<num>\d+)?|(?<num>\d+)[.)])\s*:?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches a number, "." or ")", at least one space and then text. "1. Text" gives number 1 and
    /// the rest "Text", while "1." alone was already taken as a marker.
    /// </summary>
    private static readonly Regex NumberedText = new(@"^(?<num>\d+)[.)]\s+(?<rest>\S.*)$", RegexOptions.Compiled);
    private static readonly Regex ChorusText = new(@"^(?:refrain|chorus)\s*:\s*(?<rest>\S.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <param name="firstLine">Erste Zeile des Blocks.</param>
    /// <param name="multi">Hat der Block weitere Zeilen? Nur dann wird eine reine Markerzeile entfernt.</param>
    public static BlockClassification Classify(string firstLine, bool multi)
    {
        var line = (firstLine ?? "").Trim();
        var m = Marker.Match(line);
        if (m.Success)
        {
            // A bare number such as "2." has no kind group, so TypeOf("") makes it a verse.
            var type = TypeOf(m.Groups["kind"].Success ? m.Groups["kind"].Value : "");
            // A digit run beyond the int range makes int.Parse throw, and the exception reaches
            // the caller.
            int? number = m.Groups["num"].Success ? int.Parse(m.Groups["num"].Value) : null;
            // Whether the marker is dropped depends only on multi, so a lone marker line stays as
            // the block's text.
            return new BlockClassification(type, number, LabelFor(type, number), multi, null);
        }
        m = NumberedText.Match(line);
        if (m.Success)
        {
            int number = int.Parse(m.Groups["num"].Value);
            // The number is removed from the text, and the rest replaces the first line.
            return new BlockClassification(BlockType.Verse, number, LabelFor(BlockType.Verse, number), false, m.Groups["rest"].Value);
        }
        m = ChorusText.Match(line);
        if (m.Success)
            return new BlockClassification(BlockType.Chorus, null, LabelFor(BlockType.Chorus, null), false, m.Groups["rest"].Value);
        return new BlockClassification(BlockType.Verse, null, LabelFor(BlockType.Verse, null), false, null);
    }

    /// <summary>
    /// Removing the hyphens lets "Pre-Chorus", "pre-chorus" and "prechorus" all map to PreChorus.
    /// </summary>
    private static BlockType TypeOf(string kind) => kind.ToLowerInvariant().Replace("-", "") switch
    {
        "refrain" or "chorus" => BlockType.Chorus,
        "prerefrain" or "prechorus" => BlockType.PreChorus,
        "bridge" => BlockType.Bridge,
        "prebridge" => BlockType.PreBridge,
        "intro" => BlockType.Intro,
        "schluss" or "ending" or "coda" => BlockType.Ending,
        "teil" or "part" or "misc" => BlockType.Part,
        _ => BlockType.Verse,
    };

    /// <summary>Anzeigename eines Blocks, wie ihn der Lied-Editor schreibt.</summary>
    public static string LabelFor(BlockType type, int? number) => type switch
    {
        BlockType.Verse => number is { } n ? $"Strophe {n}" : "Strophe",
        BlockType.Chorus => "Refrain",
        BlockType.PreChorus => "Pre-Refrain",
        BlockType.Bridge => "Bridge",
        BlockType.PreBridge => "Pre-Bridge",
        BlockType.Intro => "Intro",
        BlockType.Ending => "Schluss",
        BlockType.Part => number is { } p ? $"Teil {p}" : "Teil",
        _ => "",
    };
}
