using Lanrotor.Core.Ccli;
using Lanrotor.Domain;

namespace Lanrotor.Tests;

/// <summary>Job 19: CCLI-Dateien den Liedern der Bibliothek zuordnen.</summary>
public class CcliMatcherTests
{
    [Fact]
    public void Match_ByNumberExactTitleFuzzyUnmatchedAndFailed()
    {
        // The title differs from the source, so way.txt can match only by CCLI number.
        var byNumber = Songs.Make("Anderer Titel", "7115744");
        var firstGrace = Songs.Make("Amazing Grace"); firstGrace.Author = "Unbekannt";
        var newtonGrace = Songs.Make("Amazing Grace"); newtonGrace.Author = "John Newton";
        var twice1 = Songs.Make("Doppelt"); var twice2 = Songs.Make("Doppelt");
        var longTitle = Songs.Make("Herr, dein Wort ist gut und wahr");
        var db = new[] { byNumber, firstGrace, newtonGrace, twice1, twice2, longTitle };

        Song Source(string title, string? ccli = null, string? author = null, string? copyright = null) =>
            new() { Title = title, CcliNumber = ccli, Author = author, Copyright = copyright };
        var result = new CcliMatcher().Match(db, new (Song?, string?)[]
        {
            (Source("Way Maker", "7115744", copyright: "© Integrity"), "way.txt"),
            (Source("Amazing\u00A0grace!", "22025", author: "Newton"), "grace.txt"),   // geschütztes Leerzeichen
            (Source("Doppelt", "1111"), "doppelt.txt"),
            (Source("Dein Wort ist gut", "2222"), "wort.txt"),
            (Source("Ganz unbekannt", "3333"), "fremd.txt"),
            (null, "kaputt.txt"),
        });

        MatchConfidence Of(string file) => result.Proposals.Single(p => p.SourceFile == file).Confidence;
        Assert.Equal(MatchConfidence.ByCcli, Of("way.txt"));
        Assert.Same(byNumber, result.Proposals.Single(p => p.SourceFile == "way.txt").DbSong);
        Assert.Equal(("© Integrity", null), (result.Proposals.Single(p => p.SourceFile == "way.txt").NewCopyright,
                                             result.Proposals.Single(p => p.SourceFile == "way.txt").NewCcli));
        Assert.Same(newtonGrace, result.Proposals.Single(p => p.SourceFile == "grace.txt").DbSong);
        Assert.Equal(MatchConfidence.Exact, Of("grace.txt"));
        // Two library songs with the same title give only Low.
        Assert.Equal(MatchConfidence.Low, Of("doppelt.txt"));           // mehrere gleiche Titel: prüfen
        Assert.Equal(MatchConfidence.Low, Of("wort.txt"));              // Teiltitel
        Assert.Same(longTitle, result.Proposals.Single(p => p.SourceFile == "wort.txt").DbSong);
        // A title with no candidate goes to Unmatched. A null song goes to Failed and gets no
        // proposal.
        Assert.Equal(["fremd.txt"], result.Unmatched);
        Assert.Equal(["kaputt.txt"], result.Failed);
        Assert.Equal("way.txt", result.Proposals[0].SourceFile);                // Änderungen zuerst, sicherste vorn
    }
}
