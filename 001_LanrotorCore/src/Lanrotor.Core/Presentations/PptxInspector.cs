/*
 * Inspects a presentation file by opening it as a zip, working out slide order from
 * presentation.xml and its relationship part, then reading each slide's XML and relationship part
 * for a transition, click-triggered steps and video. Analyze is the only public entry point and
 * turns every outcome into a PptAnalysis, never an exception: an empty result for a missing path,
 * a legacy result with one note when the file does not start with "PK", and a failure note
 * carrying the exception message if reading the archive throws. Per-slide notes and totals build
 * up during one pass over the slides, with progress reported after each slide.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace Lanrotor.Core.Presentations;

/// <summary>
/// Reads presentation details straight out of an OfficeOpenXML .pptx (a zip of XML parts) — no
/// PowerPoint or external library needed: which file each slide lives in, whether it has animations,
/// and whether it carries a video.
/// </summary>
public static class PptxInspector
{
    /// <summary>Analysis summary, or an empty one when the file can't be read.</summary>
    public static PptAnalysis Analyze(string path, IProgress<double>? progress = null)
    {
        // A blank or missing path returns the shared Empty instance, which has no notes.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return PptAnalysis.Empty;
        // Only the first two bytes are checked, so any zip archive gets past this point; a zip
        // with no slide parts simply yields zero slides.
        if (!IsZip(path))
            // Legacy .ppt etc. — not a zip, so no detailed analysis, but we still know the file.
            return new PptAnalysis(0, Array.Empty<PptSlideInfo>(), 0, 0, IsLegacyBinary: true, new[] {
                "Altes .ppt-Format – detaillierte Analyse nicht möglich; die Anzeige über LibreOffice funktioniert trotzdem."});
        // Errors from opening the archive or an entry stream are caught here and become a result
        // with zero slides and a note.
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var slidePaths = OrderedSlidePaths(zip);
            var slides = new List<PptSlideInfo>(slidePaths.Count);
            var notes = new List<string>();
            int videos = 0, steps = 0;
            for (int i = 0; i < slidePaths.Count; i++)
            {
                // A slide whose XML cannot be parsed gives a null doc, which yields no transition
                // and zero click steps; video can then only be detected through its relationship
                // part.
                var doc = LoadXml(zip, slidePaths[i]);
                string? trans = TransitionOf(doc);
                int cs = ClickStepsOf(doc);
                bool hasVideo = SlideHasVideo(zip, slidePaths[i], doc);
                if (hasVideo) { videos++; notes.Add($"Folie {i + 1}: enthält ein Video – wird beim Präsentieren abgespielt."); }
                if (cs > 0) { steps += cs; notes.Add($"Folie {i + 1}: {cs} Klick-Schritt(e) – wird nacheinander eingeblendet."); }
                slides.Add(new PptSlideInfo(i + 1, hasVideo, cs, trans));
                // Reports the fraction of slides done, e.g. after slide 3 of 4 it reports 0.75.
                progress?.Report(slidePaths.Count == 0 ? 1.0 : (i + 1) / (double)slidePaths.Count);
            }
            return new PptAnalysis(slides.Count, slides, videos, steps, IsLegacyBinary: false, notes);
        }
        catch (Exception ex)
        {
            return new PptAnalysis(0, Array.Empty<PptSlideInfo>(), 0, 0, false, new[] { "Analyse fehlgeschlagen: " + ex.Message + " – die Anzeige kann trotzdem versucht werden." });
        }
    }

    static bool IsZip(string path)
    {
        // Any I/O error while reading the header is treated as "not a zip".
        try { using var fs = File.OpenRead(path); return fs.ReadByte() == 'P' && fs.ReadByte() == 'K'; }
        catch { return false; }
    }

    /// <summary>
    /// Returns null for an absent entry or unparsable XML; exceptions from entry.Open are not
    /// caught here.
    /// </summary>
    internal static XDocument? LoadXml(ZipArchive zip, string entryPath)
    {
        var entry = zip.GetEntry(entryPath);
        if (entry == null) return null;
        using var s = entry.Open();
        try { return XDocument.Load(s); } catch { return null; }
    }

    /// <summary>Slide file paths in presentation order (falls back to file name order).</summary>
    internal static List<string> OrderedSlidePaths(ZipArchive zip)
    {
        var presentation = LoadXml(zip, "ppt/presentation.xml");
        var rels = LoadXml(zip, "ppt/_rels/presentation.xml.rels");
        if (presentation?.Root == null || rels?.Root == null)
            return OrderedSlidePathsFallback(zip);
        // Maps each relationship Id to its Target; with duplicate Ids the first Target wins, and
        // lookups ignore case.
        var map = rels.Root.Elements().Where(r => r.Name.LocalName == "Relationship"
                                               && r.Attribute("Id") != null && r.Attribute("Target") != null)
                           .GroupBy(r => (string)r.Attribute("Id")!)      // a duplicate Id must not throw
                           .ToDictionary(g => g.Key, g => (string)g.First().Attribute("Target")!, StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        // sldId elements appear in presentation order; an id with no matching relationship is
        // silently skipped.
        foreach (var sldId in presentation.Descendants().Where(e => e.Name.LocalName == "sldId"))
        {
            // Requiring a namespace picks the prefixed r:id relationship reference over the plain
            // numeric id attribute.
            var rid = sldId.Attributes().FirstOrDefault(a => a.Name.LocalName == "id" && a.Name.Namespace != XNamespace.None)?.Value;   // r:id, not the numeric id
            if (rid!=null && map.TryGetValue(rid, out var target))
                list.Add(NormalizeTarget(target));
        }
        // If no slide could be resolved, falls back to numeric file-name order.
        return list.Count > 0 ? list : OrderedSlidePathsFallback(zip);
    }

    /// <summary>
    /// Sorting by the parsed number puts slide10.xml after slide2.xml, which a plain string sort
    /// would not.
    /// </summary>
    static List<string> OrderedSlidePathsFallback(ZipArchive zip) => zip.Entries
        .Where(en => en.FullName.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase)
                  && en.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
        .OrderBy(en => SlideNumber(en.FullName)).Select(en => en.FullName).ToList();

    /// <summary>
    /// Targets are relative to ppt/, e.g. "slides/slide1.xml" becomes "ppt/slides/slide1.xml", and
    /// "../ppt/slides/slide1.xml" drops "../" to give the same path.
    /// </summary>
    static string NormalizeTarget(string target)
    {
        target = target.Replace('\\', '/').TrimStart('/');
        if (target.StartsWith("../", StringComparison.Ordinal)) target = target[3..];
        if (!target.StartsWith("ppt/", StringComparison.OrdinalIgnoreCase)) target = "ppt/" + target;
        return target;
    }

    static int SlideNumber(string full)
    {
        // "ppt/slides/slide12.xml" -> 12 (all digits of the file name)
        var digits = new string(Path.GetFileNameWithoutExtension(full).Where(char.IsDigit).ToArray());
        // A name with no digits, or too many digits to fit an int, yields 0 and sorts first.
        return int.TryParse(digits, out var n) ? n : 0;
    }

    static string? TransitionOf(XDocument? doc)
    {
        // Takes the first transition element anywhere in the slide; its first child names the
        // effect, e.g. "fade".
        var t = doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "transition");
        var first = t?.Elements().FirstOrDefault();
        return first?.Name.LocalName;   // blinds, fade, push, … or null meaning none
    }

    static int ClickStepsOf(XDocument? doc)
    {
        var timing = doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "timing");
        if (timing == null) return 0;
        // Counts click-triggered conditions under timing, meaning evt="onClick", or
        // delay="indefinite" with no evt attribute.
        return timing.Descendants().Count(e => e.Name.LocalName == "cond"
            && (e.Attribute("evt")?.Value == "onClick" || (e.Attribute("delay")?.Value == "indefinite" && e.Attribute("evt") == null)));
    }

    static bool SlideHasVideo(ZipArchive zip, string slidePath, XDocument? doc)
    {
        // A video relationship, a media relationship not aimed at an audio file, or a video file target
        // counts; otherwise a <p:video> or <a:videoFile> element in the slide itself.
        var relsDoc = LoadXml(zip, SlideRelsPath(slidePath));
        if (relsDoc?.Root != null)
            foreach (var rel in relsDoc.Root.Elements().Where(e => e.Name.LocalName == "Relationship"))
            {
                // Both values are lowercased so the Contains checks are case-insensitive.
                string type = (rel.Attribute("Type")?.Value ?? "").ToLowerInvariant();
                string target = (rel.Attribute("Target")?.Value ?? "").ToLowerInvariant();
                // A media relationship counts as video unless its target ends in an audio
                // extension, so a media relationship with an empty target also counts.
                if (type.Contains("video") || (type.Contains("media") && !AudioExt.Any(x => target.EndsWith(x, StringComparison.OrdinalIgnoreCase))))
                    return true;
                if (VideoExt.Any(x => target.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
        // Used only when no relationship matched or the rels part is missing.
        return doc != null && doc.Descendants().Any(e => e.Name.LocalName is "videoFile" or "video");
    }

    internal static string SlideRelsPath(string slidePath)
    {
        // "ppt/slides/slide3.xml" -> "ppt/slides/_rels/slide3.xml.rels"
        int slash = slidePath.LastIndexOf('/');
        // A path with no slash gives slash = -1, an empty dir and "_rels/name.rels".
        string dir = slidePath[..(slash + 1)], name = slidePath[(slash + 1)..];
        return dir + "_rels/" + name + ".rels";
    }

    /// <summary>
    /// Matched with case-insensitive EndsWith against relationship targets.
    /// </summary>
    internal static readonly string[] VideoExt = { ".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".mpg", ".mpeg", ".webm" };
    internal static readonly string[] AudioExt = { ".mp3", ".wav", ".m4a", ".wma", ".aac", ".ogg", ".oga", ".flac", ".mid", ".midi" };
}

public readonly record struct ScreenBounds(int X, int Y, int Width, int Height);
public sealed record PptSlideInfo(int Index, bool HasVideo, int ClickSteps, string? Transition);     // 1-based for display

public sealed record PptAnalysis(int SlideCount, IReadOnlyList<PptSlideInfo> Slides,
    int TotalVideos, int TotalClickSteps, bool IsLegacyBinary, IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Shared result for unreadable input: no slides, no notes, not legacy.
    /// </summary>
    public static PptAnalysis Empty { get; } = new(0, Array.Empty<PptSlideInfo>(), 0, 0, false, Array.Empty<string>());
    public bool HasClickBuilds => TotalClickSteps > 0;
    public bool HasVideos => TotalVideos > 0;
}
