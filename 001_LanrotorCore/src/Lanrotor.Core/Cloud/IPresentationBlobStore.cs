using Lanrotor.Core.Plans;

namespace Lanrotor.Core.Cloud;

/// <summary>
/// Lokaler Speicher für Präsentationsdateien, abgelegt nach Datei-Hash.
/// </summary>
public interface IPresentationBlobStore
{
    /// <summary>
    /// Entries are looked up by file hash rather than by path.
    /// </summary>
    bool Has(string fileHash);
    Task<byte[]?> ReadAsync(string fileHash, CancellationToken ct = default);
    /// <summary>Vorschaubilder der Folien einer Präsentation.</summary>
    IReadOnlyList<byte[]> SlidePngs(string fileHash);
    Task EnsureLocalAsync(PlanPresentation meta, byte[] data, CancellationToken ct = default);
}
