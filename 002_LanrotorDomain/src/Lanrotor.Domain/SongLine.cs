/*
 * Holds one text line of a song block with its language number, an optional repeat hint and a
 * response flag.
 */
namespace Lanrotor.Domain;

public sealed class SongLine
{
    public string Text { get; set; } = string.Empty;
    public int Language { get; set; } = 1;  // 1 or 2
    public string? RepeatHint { get; set; } // e.g. "x2"
    /// <summary>Lesung wechselnd: Antwortzeilen.</summary>
    public bool IsResponse { get; set; }

    public override string ToString() => Text;
}
