/*
 * Copies embedded video and audio out of a PPTX archive into a folder and records which slide each
 * file belongs to, with a JSON codec for storing that list. Extract walks the slides in the order
 * PptxInspector returns. For each slide it reads the relationships part, resolves the first media
 * target to an archive entry, copies it out, and checks the slide's timing XML for an endless
 * repeat. Decode turns missing or unreadable JSON into an empty list, so callers see no media
 * instead of an error.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Lanrotor.Core.Presentations;

/// <summary>Video/audio file ↔ 0-based slide index, for restoring embedded media after go-live.</summary>
public sealed class PptMediaRef
{
    public int SlideIndex { get; set; }
    /// <summary>
    /// Holds only the file name, relative to the media output folder passed to Extract.
    /// </summary>
    public string File { get; set; } = "";
    public PptMediaKind Kind { get; set; }
    public bool Loop { get; set; }
}

public static class PptMediaMapCodec
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    public static string Encode(IReadOnlyList<PptMediaRef> map) =>
        JsonSerializer.Serialize(map, Options);

    public static List<PptMediaRef> Decode(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<List<PptMediaRef>>(json, Options) ?? new(); }
        catch { return new(); }
    }
}

/// <summary>Extracts embedded video/audio from a PPTX so slides can be replayed after go-live.</summary>
public static class PptMediaExtractor
{
    public static List<PptMediaRef> Extract(string pptxPath, string mediaOutDir)
    {
        var refs = new List<PptMediaRef>();
        if (string.IsNullOrWhiteSpace(pptxPath) || !File.Exists(pptxPath)) return refs;
        try
        {
            // A failure anywhere in the walk ends it, but the refs found so far are still
            // returned, because the return comes after the catch.
            using var zip = ZipFile.OpenRead(pptxPath);
            var slides = PptxInspector.OrderedSlidePaths(zip);
            for (int i = 0; i < slides.Count; i++)
            {
                var relsPath = PptxInspector.SlideRelsPath(slides[i]);
                var rels = PptxInspector.LoadXml(zip, relsPath);
                if (rels?.Root == null) continue;
                foreach (var rel in rels.Root.Elements().Where(e => e.Name.LocalName == "Relationship"))
                {
                    var target = rel.Attribute("Target")?.Value ?? "";
                    var type = (rel.Attribute("Type")?.Value ?? "").ToLowerInvariant();
                    var ext = Path.GetExtension(target).ToLowerInvariant();
                    // A relationship counts as media when its Type mentions video or audio, or
                    // when the target's extension is in the inspector's lists. When both video and
                    // audio match, Kind is set to Video.
                    bool isVideo = type.Contains("video") || PptxInspector.VideoExt.Contains(ext);
                    bool isAudio = type.Contains("audio") || PptxInspector.AudioExt.Contains(ext);
                    if (!isVideo && !isAudio) continue;
                    // Targets are relative to the slide's folder, so they are resolved to a full
                    // archive path before the entry lookup.
                    var embedded = ResolveTarget(slides[i], target);
                    var entry = zip.GetEntry(embedded);
                    if (entry == null) continue;
                    // The folder is created only once a media entry is found, so a PPTX without
                    // media leaves no folder behind.
                    Directory.CreateDirectory(mediaOutDir);
                    var fileName = Path.GetFileName(embedded);
                    var dest = Path.Combine(mediaOutDir, fileName);
                    // An existing file of the same name is kept as it is, so running the
                    // extraction again does not copy the file a second time.
                    if (!File.Exists(dest))
                    {
                        using var src = entry.Open();
                        using var fs = File.Create(dest);
                        src.CopyTo(fs);
                    }
                    // Looping is judged for the whole slide, not for this media element: any
                    // endless cTn anywhere on the slide marks the media as looping.
                    bool loop = SlideMediaLoops(zip, slides[i]);
                    refs.Add(new PptMediaRef
                    {
                        SlideIndex = i,
                        File = fileName,
                        Kind = isVideo ? PptMediaKind.Video : PptMediaKind.Audio,
                        Loop = loop,
                    });
                    break; // one media per slide is typical for presentations
                }
            }
        }
        catch { /* best-effort */ }
        return refs;
    }

    /// PowerPoint flags looping video/audio with <c>cTn repeatCount="indefinite"</c> (or -1).
    private static bool SlideMediaLoops(ZipArchive zip, string slidePath)
    {
        try
        {
            var slide = PptxInspector.LoadXml(zip, slidePath);
            if (slide == null) return false;
            foreach (var ctn in slide.Descendants().Where(e => e.Name.LocalName == "cTn"))
            {
                var rep = ctn.Attribute("repeatCount")?.Value;
                if (rep == null) continue;
                if (rep == "indefinite" || rep == "-1") return true;
            }
        }
        catch { }
        // A slide that is missing or cannot be parsed counts as not looping.
        return false;
    }

    /// <summary>
    /// A leading slash means a path from the archive root. Any other target is resolved against the
    /// slide's folder: empty and "." segments are skipped, and ".." removes the previous segment,
    /// with extra ".." ignored at the root. Example: ppt/slides/slide3.xml with ../media/media1.mp4
    /// gives ppt/media/media1.mp4.
    /// </summary>
    private static string ResolveTarget(string slidePath, string target)
    {
        target = target.Replace('\\', '/');
        if (target.StartsWith('/')) return target.TrimStart('/');
        var basePath = slidePath[..(slidePath.LastIndexOf('/') + 1)];
        var combined = basePath + target;
        var stack = new List<string>();
        foreach (var part in combined.Split('/'))
        {
            if (part == "." || part.Length == 0) continue;
            if (part == "..") { if (stack.Count > 0) stack.RemoveAt(stack.Count - 1); }
            else stack.Add(part);
        }
        return string.Join('/', stack);
    }
}
