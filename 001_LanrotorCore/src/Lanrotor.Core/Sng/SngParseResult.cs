using Lanrotor.Domain;

namespace Lanrotor.Core.Sng;

/// <summary>Ergebnis eines Lied-Imports (SongBeamer .sng oder CCLI .txt): das Lied und die Hinweise.</summary>
public sealed class SngParseResult
{
    public Song Song { get; init; } = new();
    public List<ImportWarning> Warnings { get; init; } = new();
}
