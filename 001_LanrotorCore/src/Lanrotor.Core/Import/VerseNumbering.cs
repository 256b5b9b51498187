using Lanrotor.Core.Sng;
using Lanrotor.Domain;

namespace Lanrotor.Core.Import;

/// <summary>Massenbearbeitung „Strophen nummerieren": Strophen ohne Nummer erhalten 1, 2, 3 … in ihrer Reihenfolge.</summary>
public static class VerseNumbering
{
    /// <summary>Hat das Lied Strophen ohne Nummer?</summary>
    public static bool NeedsNumbering(Song song) =>
        song.Blocks.Any(b => b.Type == BlockType.Verse && b.Number is null);

    /// <summary>Nummeriert alle Strophen des Liedes der Reihe nach, samt Beschriftung.</summary>
    public static void Apply(Song song)
    {
        int n = 0;
        foreach (var block in song.Blocks.Where(b => b.Type == BlockType.Verse).OrderBy(b => b.Order))
        {
            block.Number = ++n;
            block.Label = BlockClassifier.LabelFor(BlockType.Verse, n);
        }
    }
}
