/*
 * Turns free text into song blocks: lines are collected until a blank line, and each group becomes
 * either a classified song block or a reading block. In a song block the first line may be a
 * marker. In a reading block, indented lines become congregation responses.
 */
using Lanrotor.Core.Sng;
using Lanrotor.Domain;

namespace Lanrotor.Core.Import;

/// <summary>
/// Freitext des Neues-Lied-Assistenten → Textblöcke. Blöcke sind durch Leerzeilen getrennt; Marker wie
/// „Refrain:" oder „1." werden erkannt. Bei einer Wechsellesung ist eine mit Tab oder zwei Leerzeichen
/// eingerückte Zeile die Antwort der Gemeinde.
/// </summary>
public static class LyricTextParser
{
    public static List<SongBlock> Parse(string? text, bool reading)
    {
        var blocks = new List<SongBlock>();
        var current = new List<string>();
        // The appended empty string flushes the last block even when the text does not end with a
        // blank line.
        foreach (var raw in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Append(""))
        {
            // Lines holding only whitespace count as separators. TrimEnd keeps the leading
            // indentation that ReadingBlock inspects.
            if (raw.Trim().Length > 0) { current.Add(raw.TrimEnd()); continue; }
            if (current.Count == 0) continue;
            // Order comes from the number of blocks built so far, so it runs 0, 1, 2 without gaps.
            blocks.Add(reading ? ReadingBlock(current, blocks.Count) : SongBlockOf(current, blocks.Count));
            current = new List<string>();
        }
        return blocks;
    }

    private static SongBlock SongBlockOf(List<string> lines, int order)
    {
        var r = BlockClassifier.Classify(lines[0], lines.Count > 1);
        var content = lines.Select(l => l.Trim()).ToList();
        // A marker line is dropped only if more lines follow, so a block consisting of "Refrain:"
        // alone keeps it as text.
        if (r.DropFirstLine) content.RemoveAt(0);
        else if (r.RewrittenFirstLine != null) content[0] = r.RewrittenFirstLine;
        return new SongBlock
        {
            Order = order, Type = r.Type, Number = r.Number, Label = r.Label, RawText = string.Join("\n", lines),
            Lines = content.Select(t => new SongLine { Text = t }).ToList(),
        };
    }

    /// <summary>
    /// Reading blocks are always unnumbered verses without a label, and only the original
    /// indentation decides IsResponse.
    /// </summary>
    private static SongBlock ReadingBlock(List<string> lines, int order) => new()
    {
        Order = order, Type = BlockType.Verse, RawText = string.Join("\n", lines),
        Lines = lines.Select(l => new SongLine
        {
            Text = l.Trim(),
            IsResponse = l.StartsWith('\t') || l.StartsWith("  ", StringComparison.Ordinal),
        }).ToList(),
    };
}
