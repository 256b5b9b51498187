/*
 * Checks that the slide builder turns a song into a cover slide followed by content slides. It
 * covers block selection, a chorus used as fill, lines in two languages, and the splitting of a
 * long verse into equal parts. It also checks that a responsive reading keeps each leader's lines
 * on the same slide as the response.
 */
using Lanrotor.Core.Presentation;
using Lanrotor.Domain;

namespace Lanrotor.Tests;

/// <summary>Job 8: Folien eines Liedes für den Beamer.</summary>
public class SlideTests
{
    [Fact]
    public void Build_TwoLanguageSongWithChosenVerses()
    {
        // Two blocks carry a second-language line, and verse 2 has eight primary-only lines so
        // that it must be split.
        var song = new Song
        {
            Title = "Großer Gott", LangCount = 2, SongNumber = 12, Songbook = "Feiern & Loben", CcliNumber = "1234567",
            Blocks =
            {
                new SongBlock { Order = 0, Type = BlockType.Verse, Number = 1, Lines = { new SongLine { Text = "Großer Gott" }, new SongLine { Text = "Holy God", Language = 2 } } },
                new SongBlock { Order = 1, Type = BlockType.Chorus, Lines = { new SongLine { Text = "Heilig" }, new SongLine { Text = "Holy", Language = 2 } } },
                new SongBlock { Order = 2, Type = BlockType.Verse, Number = 2, Lines = Enumerable.Range(1, 8).Select(i => new SongLine { Text = "Zeile " + i }).ToList() },
            },
        };

        // The set holds block Order values, not verse numbers. {1, 2} therefore picks the chorus
        // and verse 2, leaves verse 1 out, and makes the subtitle name only verse 2.
        var slides = new SlideBuilder().Build(song, new DisplayProfile(), new HashSet<int> { 1, 2 });

        Assert.Equal(SlideKind.Cover, slides[0].Kind);
        Assert.Equal(("Nr. 12", "Strophen 2"), (slides[0].SongNumberText, slides[0].Subtitle));
        Assert.Contains("CCLI-Liednummer 1234567", slides[0].Copyright);
        var chorus = slides[1];
        Assert.Equal((SlideKind.Content, "Refr.", true), (chorus.Kind, chorus.VerseLabel, chorus.IsChorusFill));
        // The chorus shows both languages as visual lines, primary first.
        Assert.Equal(["Heilig", "Holy"], chorus.VisualLines);
        // 8 Zeilen bei 4er-Budget → zwei gleich große Teile
        Assert.Equal([("Str. 2 · 1/2", 4), ("Str. 2 · 2/2", 4)], slides.Skip(2).Select(s => (s.NavLabel, s.Lines.Count)));

        // With showSecondary false the second-language line is dropped, so the chorus slide has no
        // secondary text.
        var primaryOnly = new SlideBuilder().Build(song, new DisplayProfile(), new HashSet<int> { 1 }, showSecondary: false);
        Assert.False(primaryOnly[1].HasSecondary);
    }

    [Fact]
    public void Build_ResponsiveReadingKeepsLeaderAndResponseTogether()
    {
        // Four groups of two leader lines and one response give twelve lines.
        var lines = new List<SongLine>();
        for (int i = 1; i <= 4; i++)
        {
            lines.Add(new SongLine { Text = "Ruf " + i });
            lines.Add(new SongLine { Text = "Ruf " + i + "b" });
            lines.Add(new SongLine { Text = "Antwort " + i, IsResponse = true });
        }
        var reading = new Song { Title = "Psalm 23", IsReadingManual = true, Blocks = { new SongBlock { Lines = lines } } };

        // No block set is passed, so the whole reading is shown.
        var slides = new SlideBuilder().Build(reading, new DisplayProfile());

        var content = slides.Skip(1).ToList();
        Assert.All(content, s => Assert.Equal(("Wechsellesung", true), (s.VerseLabel, s.IsReading)));
        // Twelve lines become two slides of six, each holding two complete leader-and-response
        // groups, and no group is cut.
        Assert.Equal([6, 6], content.Select(s => s.Lines.Count));
        // LineResponse marks each line's role, and on the first slide the third and sixth lines
        // are responses.
        Assert.Equal([false, false, true, false, false, true], content[0].LineResponse);
    }
}
