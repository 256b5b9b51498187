namespace Lanrotor.Core.Cloud;

/// <summary>
/// Persistent on-disk cache for song images. Keyed by the Storage object path (which is unique and
/// never reused — content-addressed). Read a song's image, ask the cache: if it's there, no network
/// at all; if not, download once, store, done. Newly-added songs fetch only their own new images.
/// </summary>
public sealed class ImageCache
{
    private readonly string _dir;

    public ImageCache(string appDataDir)
    {
        _dir = Path.Combine(appDataDir, "cloud-images");
        try { Directory.CreateDirectory(_dir); } catch { /* cache dir creation is best-effort */ }
    }

    private static string SafeName(string storagePath)
    {
        // Only the file name part is kept. Because names are content hashes, paths from different
        // folders with the same name share one entry holding the same bytes.
        var name = Path.GetFileName(storagePath ?? "");
        if (string.IsNullOrWhiteSpace(name)) name = "image.bin";
        foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
        return name;
    }

    public bool Has(string storagePath) => File.Exists(Path.Combine(_dir, SafeName(storagePath)));

    /// <summary>Bytes for a storage path — from disk if cached, otherwise downloaded and stored.</summary>
    public async Task<byte[]?> GetAsync(IStorageClient storage, string storagePath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(storagePath)) return null;
        var file = Path.Combine(_dir, SafeName(storagePath));
        if (File.Exists(file))
        {
            // A zero-length cached file counts as a miss and is downloaded again.
            try { var cached = await File.ReadAllBytesAsync(file, ct); if (cached.Length > 0) return cached; }
            catch { /* unreadable/corrupt cache entry — fall through and re-download */ }
        }
        var bytes = await storage.DownloadAsync(storagePath, ct);
        // Failed or empty downloads return null and leave nothing on disk.
        if (bytes is not { Length: > 0 }) return null;
        try { await File.WriteAllBytesAsync(file, bytes, ct); } catch { /* cache write is best-effort; the bytes still return */ }
        return bytes;
    }
}
