/*
 * Builds a small presentation package as a zip archive. It checks that the inspector takes slide
 * order from the slide list, counts click steps, reads transitions and finds video. It also checks
 * that the media extractor copies embedded media out with a slide index. A second test covers a
 * legacy binary file and a missing file.
 */
using System.IO.Compression;
using Lanrotor.Core.Presentations;

namespace Lanrotor.Tests;

/// <summary>Job 12: PowerPoint-Baustein – Analyse und eingebettete Medien.</summary>
public class PresentationTests
{
    /// <summary>
    /// This namespace holds the r:id attribute that links each slide list entry to a relationship.
    /// </summary>
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Only the parts the inspector and extractor read are written, each as plain text.
    /// </summary>
    private static void WritePptx(string path)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string text)
        {
            // Each writer is disposed when Add returns, so the entry is closed before the next
            // CreateEntry. A zip archive in create mode allows only one open entry at a time.
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(text);
        }
        // Reihenfolge laut presentation.xml: erst slide2, dann slide1.
        Add("ppt/presentation.xml", $"""<p:presentation xmlns:p="p" xmlns:r="{Rel}"><p:sldIdLst><p:sldId id="256" r:id="rId2"/><p:sldId id="257" r:id="rId1"/></p:sldIdLst></p:presentation>""");
        Add("ppt/_rels/presentation.xml.rels", """<Relationships><Relationship Id="rId1" Target="slides/slide1.xml"/><Relationship Id="rId2" Target="slides/slide2.xml"/></Relationships>""");
        // slide2 has a fade transition and two timing conditions, one on click and one with an
        // indefinite delay, and the test expects these to count as two click steps.
        Add("ppt/slides/slide2.xml", """<p:sld xmlns:p="p"><p:transition><p:fade/></p:transition><p:timing><p:cond evt="onClick"/><p:cond delay="indefinite"/></p:timing></p:sld>""");
        // No media2.mp3 entry is written, and the extractor result holds only the video.
        Add("ppt/slides/_rels/slide2.xml.rels", """<Relationships><Relationship Id="rId1" Type="http://schemas.microsoft.com/office/2007/relationships/media" Target="../media/media2.mp3"/></Relationships>""");
        // slide1 comes second in the slide list, and its indefinitely repeating timing node makes
        // its video Loop true.
        Add("ppt/slides/slide1.xml", """<p:sld xmlns:p="p"><p:timing><p:cTn repeatCount="indefinite"/></p:timing></p:sld>""");
        Add("ppt/slides/_rels/slide1.xml.rels", """<Relationships><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/video" Target="../media/media1.mp4"/></Relationships>""");
        Add("ppt/media/media1.mp4", "video-bytes");
    }

    [Fact]
    public void AnalyzeAndExtract_ReadSlideOrderClickStepsAndLoopingVideo()
    {
        using var dir = new TempDir();
        WritePptx(dir.File("show.pptx"));

        var analysis = PptxInspector.Analyze(dir.File("show.pptx"));
        var media = PptMediaExtractor.Extract(dir.File("show.pptx"), dir.File("media"));

        Assert.Equal(2, analysis.SlideCount);
        // Index follows the slide list, not file names, so slide2.xml is slide 1.
        Assert.Equal([(1, false, 2, "fade"), (2, true, 0, null)], analysis.Slides.Select(s => (s.Index, s.HasVideo, s.ClickSteps, s.Transition)));
        Assert.True(analysis.HasVideos && analysis.HasClickBuilds);
        var video = Assert.Single(media);
        // The extractor reports SlideIndex 1 for the video of slide1.xml, while the analysis lists
        // that slide as index 2.
        Assert.Equal((1, "media1.mp4", PptMediaKind.Video, true), (video.SlideIndex, video.File, video.Kind, video.Loop));
        // The media file lands in the target folder under its file name from the archive.
        Assert.Equal("video-bytes", File.ReadAllText(dir.File("media/media1.mp4")));
        Assert.Equal(video.File, PptMediaMapCodec.Decode(PptMediaMapCodec.Encode(media)).Single().File);
    }

    [Fact]
    public void Analyze_LegacyAndMissingFiles()
    {
        using var dir = new TempDir();
        // The file has the .ppt extension and a four-byte header.
        File.WriteAllBytes(dir.File("alt.ppt"), [0xD0, 0xCF, 0x11, 0xE0]);

        var legacy = PptxInspector.Analyze(dir.File("alt.ppt"));

        Assert.True(legacy.IsLegacyBinary);
        Assert.Contains("Altes .ppt-Format", legacy.Notes[0]);
        // A missing file returns the shared PptAnalysis.Empty instance itself, compared by
        // reference.
        Assert.Same(PptAnalysis.Empty, PptxInspector.Analyze(dir.File("fehlt.pptx")));
        // Extraction from the legacy file yields no media.
        Assert.Empty(PptMediaExtractor.Extract(dir.File("alt.ppt"), dir.File("m")));
    }
}
