/*
 * Keeps a cache of imported presentations, one folder per file named by the lowercase hex SHA-256
 * of its bytes, holding an original copy, slide PNGs under "thumbs", extracted media and a
 * "media.json" position map. ImportAsync is the entry point: it hashes and copies the file,
 * renders thumbnails through the given engine only when IsCached fails, then extracts media and
 * builds the plan reference. MediaMap, MediaFilePath and SetMediaLoop read or patch what
 * ExtractMedia wrote, so they find nothing before it has run. Delete removes a hash's whole
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrotor.Core;
using Lanrotor.Core.Plans;
using Lanrotor.Core.Presentations;

namespace Lanrotor.App.Presentations;

/// <summary>Presentation cache: saved under <c>presentations/&lt;hash&gt;/</c> with thumbnails for the editor.
/// Deduplicated for the same file via hash.</summary>
public sealed class PresentationStore
{
    /// <summary>
    /// Computed once per process; every per-hash folder below is nested inside it.
    /// </summary>
    public static string BaseDir { get; } = AppPaths.Combine("presentations");

    public string DirFor(string hash) => Path.Combine(BaseDir, hash);
    public string ThumbDir(string hash) => Path.Combine(DirFor(hash), "thumbs");
    public string MediaDir(string hash) => Path.Combine(DirFor(hash), "media");

    /// <summary>Original copy of the file.</summary>
    public string OriginalPath(string hash) => Path.Combine(DirFor(hash), "original" + OriginalExt(hash));

    /// <summary>Embedded media of a cached presentation (position map).</summary>
    public IReadOnlyList<PptMediaRef> MediaMap(string hash)
    {
        var path = Path.Combine(DirFor(hash), "media.json");
        // A missing map gives an empty list, so callers see no media instead of an exception when
        // extraction has not run.
        return File.Exists(path) ? PptMediaMapCodec.Decode(File.ReadAllText(path)) : Array.Empty<PptMediaRef>();
    }

    /// <summary>Full path of an extracted media file (null = not extracted).</summary>
    public string? MediaFilePath(string hash, string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        var path = Path.Combine(MediaDir(hash), fileName);
        return File.Exists(path) ? path : null;
    }

    /// <summary>Sets loop playback for the media of a slide in a cached presentation.</summary>
    public void SetMediaLoop(string hash, int slideIndex, bool loop)
    {
        var mapPath = Path.Combine(DirFor(hash), "media.json");
        if (!File.Exists(mapPath)) return;
        var map = PptMediaMapCodec.Decode(File.ReadAllText(mapPath)).ToList();
        // Only the first entry for that slide index is changed, and the whole map is then written
        // back.
        var entry = map.FirstOrDefault(m => m.SlideIndex == slideIndex);
        if (entry is null) return;
        entry.Loop = loop;
        File.WriteAllText(mapPath, PptMediaMapCodec.Encode(map));
    }

    /// <summary>Extracts embedded media and writes the position map once per cached file if missing.</summary>
    public void ExtractMedia(string hash)
    {
        var original = FindOriginal(hash);
        if (original is null) return;
        var mapPath = Path.Combine(DirFor(hash), "media.json");
        // An existing map counts as done, so extraction is not repeated even if the media folder
        // has since been emptied.
        if (File.Exists(mapPath)) return;
        var map = PptMediaExtractor.Extract(original, MediaDir(hash));
        File.WriteAllText(mapPath, PptMediaMapCodec.Encode(map));
    }

    public bool IsCached(string hash)
    {
        var dir = ThumbDir(hash);
        // Both at least one slide PNG and an original copy are required; a folder holding only the
        // original, for instance after a failed or cancelled render, is rendered again on the next
        // import.
        return Directory.Exists(dir) && Directory.EnumerateFiles(dir, "slide-*.png").Any()
               && FindOriginal(hash) is not null;
    }

    public string? FindOriginal(string hash)
    {
        var dir = DirFor(hash);
        // Any extension matches, and if several original files exist the first one enumerated
        // wins.
        return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "original.*").FirstOrDefault() : null;
    }

    public IReadOnlyList<string> ThumbnailPaths(string hash)
    {
        var dir = ThumbDir(hash);
        // This is a plain string sort of full paths, so index order in ThumbnailBytes follows it;
        // unpadded names put "slide-10.png" before "slide-2.png".
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "slide-*.png")
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
            : Array.Empty<string>();
    }

    /// <summary>PNG bytes of a slide thumbnail (null = not available).</summary>
    public byte[]? ThumbnailBytes(string hash, int index)
    {
        var paths = ThumbnailPaths(hash);
        if (index < 0 || index >= paths.Count) return null;
        return File.ReadAllBytes(paths[index]);
    }

    /// <summary>Imports a file into the cache (deduplicated by file hash) and produces the
    /// plan reference. Rendering runs once; importing the same file again reuses the cache.</summary>
    public async Task<PlanPresentation> ImportAsync(string sourcePath, string title,
                                                    IPresentationEngine engine,
                                                    IProgress<double>? progress = null,
                                                    CancellationToken ct = default)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Datei nicht gefunden.", sourcePath);
        var bytes = await File.ReadAllBytesAsync(sourcePath, ct).ConfigureAwait(false);
        // The key depends only on content, so the same bytes under another file name reuse one
        // entry; the source name survives only in OriginalName.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        var ext = (Path.GetExtension(sourcePath) ?? ".pptx").ToLowerInvariant();

        var dir = DirFor(hash);
        Directory.CreateDirectory(dir);
        var original = Path.Combine(dir, "original" + ext);
        // An existing copy is never overwritten on re-import.
        if (!File.Exists(original))
            await File.WriteAllBytesAsync(original, bytes, ct).ConfigureAwait(false);

        // Analysis runs on every import, cached or not, because its slide, video and click-step
        // counts are not stored in the cache.
        var analysis = PptxInspector.Analyze(original);

        if (!IsCached(hash))
        {
            var thumbDir = ThumbDir(hash);
            Directory.CreateDirectory(thumbDir);
            await engine.RenderThumbnailsAsync(original, thumbDir, progress, ct).ConfigureAwait(false);
        }
        else progress?.Report(1);

        ExtractMedia(hash);

        // When the inspector reports zero slides, the number of rendered slide PNGs is used
        // instead.
        var slideCount = analysis.SlideCount > 0 ? analysis.SlideCount : ThumbnailPaths(hash).Count;

        return new PlanPresentation
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Präsentation" : title.Trim(),
            FileHash = hash,
            OriginalName = Path.GetFileName(sourcePath),
            SlideCount = slideCount,
            HasVideos = analysis.HasVideos,
            ClickSteps = analysis.TotalClickSteps,
            SizeBytes = bytes.LongLength
        };
    }

    /// <summary>Removes the cache entry (and its files).</summary>
    public void Delete(string hash)
    {
        if (string.IsNullOrWhiteSpace(hash)) return;
        var dir = DirFor(hash);
        // Errors such as locked files are swallowed, so part of the folder may remain.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch { /* non-critical */ }
    }

    /// <summary>
    /// Falls back to ".pptx" when no original exists, so OriginalPath still returns a path even if
    /// no file is there.
    /// </summary>
    private string OriginalExt(string hash) =>
        Path.GetExtension(FindOriginal(hash) ?? "original.pptx");
}
