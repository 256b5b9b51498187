/*
 * Keeps a disk cache of presentation files keyed by file hash, with the folder layout supplied by
 * PresentationStore. EnsureLocalAsync writes the original file once and renders slide thumbnails
 * through the preferred engine only while the hash is not cached. It then extracts media on every
 * call. Has, ReadAsync and SlidePngs read back what was stored.
 */
using Lanrotor.Core.Cloud;
using Lanrotor.Core.Plans;

namespace Lanrotor.App.Presentations;

/// <summary>Festplatten-Cache einer Präsentationsdatei: Original + Folien-PNGs + Medien.</summary>
public sealed class PresentationBlobStore : IPresentationBlobStore
{
    private readonly PresentationStore _store = new();

    public bool Has(string fileHash) => !string.IsNullOrWhiteSpace(fileHash) && _store.IsCached(fileHash);

    public async Task<byte[]?> ReadAsync(string fileHash, CancellationToken ct = default)
    {
        var path = _store.FindOriginal(fileHash);
        if (path is null || !File.Exists(path)) return null;
        return await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
    }

    public IReadOnlyList<byte[]> SlidePngs(string fileHash)
    {
        var list = new List<byte[]>();
        foreach (var p in _store.ThumbnailPaths(fileHash))
        {
            // Unreadable thumbnails are skipped, so the list can be shorter than the slide count.
            try { list.Add(File.ReadAllBytes(p)); } catch { }
        }
        return list;
    }

    public async Task EnsureLocalAsync(PlanPresentation? meta, byte[] data, CancellationToken ct = default)
    {
        // Without a hash or with empty data, nothing is written.
        if (meta is null || string.IsNullOrWhiteSpace(meta.FileHash) || data is null || data.Length == 0) return;

        var dir = _store.DirFor(meta.FileHash);
        Directory.CreateDirectory(dir);
        var ext = Path.GetExtension(meta.OriginalName);
        // A name without an extension becomes original.pptx, and "Talk.PPTX" also becomes
        // original.pptx.
        if (string.IsNullOrWhiteSpace(ext)) ext = ".pptx";
        var original = Path.Combine(dir, "original" + ext.ToLowerInvariant());
        // An existing original is kept even if the new data differs.
        if (!File.Exists(original)) await File.WriteAllBytesAsync(original, data, ct).ConfigureAwait(false);

        if (!_store.IsCached(meta.FileHash))
        {
            // Vorschaubilder über die Engine (falls vorhanden) + Medien aus dem Paket
            var thumbDir = _store.ThumbDir(meta.FileHash);
            Directory.CreateDirectory(thumbDir);
            var engine = PresentationEngines.Preferred();
            if (engine.IsAvailable)
            {
                // Render failures are swallowed so that media extraction below still runs; the
                // thumbnails may then be missing.
                try { await engine.RenderThumbnailsAsync(original, thumbDir, null, ct).ConfigureAwait(false); } catch { }
            }
        }
        _store.ExtractMedia(meta.FileHash);
    }
}
