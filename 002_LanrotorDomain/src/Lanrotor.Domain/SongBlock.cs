/*
 * Holds one block of a song, such as a verse or chorus, with its parsed lines and raw text.
 * ToString gives, for example, "Verse 2 (4 Z.)".
 */
namespace Lanrotor.Domain;

public enum BlockType
{
    Verse, Chorus, Bridge, PreBridge, PreChorus, Intro, Ending, Part, Unknown,
}

public sealed class SongBlock
{
    public int Order { get; set; }
    public BlockType Type { get; set; }
    public int? Number { get; set; }
    public string? Label { get; set; }
    public List<SongLine> Lines { get; set; } = new();
    public string RawText { get; set; } = string.Empty;

    public override string ToString() => $"{Type}{(Number is null ? "" : " " + Number)} ({Lines.Count} Z.)";
}
