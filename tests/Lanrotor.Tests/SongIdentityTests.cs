using Lanrotor.Domain;

namespace Lanrotor.Tests;

public class SongIdentityTests
{
    /// <summary>
    /// Placeholder or real CCLI values give a lowercased ccli key without the prefix text. "123",
    /// "0" and empty fall through to book plus number with spaces collapsed, and without a book to
    /// the title, lowercased and without punctuation.
    /// </summary>
    [Theory]
    [InlineData("0-AB12CD", 5, "Buch", "Titel", "ccli:0-ab12cd")]
    [InlineData("CCLI 7012345", 5, "Buch", "Titel", "ccli:7012345")]
    [InlineData("123", 12, "Feiern  &  Loben", "Titel", "nr:feiern & loben|12")]
    [InlineData("", null, "Buch", "Herr, dein Wort!", "title:herr dein wort")]
    [InlineData("0", 7, null, "Großer Gott", "title:großer gott")]
    public void Key_PicksPlaceholderCcliBookNumberOrTitle(string ccli, int? number, string? book, string title, string expected)
        => Assert.Equal(expected, SongIdentity.Key(ccli, number, book, title));

    [Fact]
    public async Task CcliRules_SpecialNumbersGetTheirCopyrightNoteOnSave()
    {
        using var dir = new TempDir();
        using var db = dir.Db();
        var repo = new Lanrotor.Data.SongRepository(db);
        var befg = await repo.AddAsync(new Song { Title = "Lied", CcliNumber = "0", Copyright = "Text: X" });
        await repo.UpdateAsync(befg);
        // UnknownCcli builds a placeholder from the title: "0-", two uppercase letters, then four
        // hex digits.
        var unknown = await repo.AddAsync(new Song { Title = "Neu", CcliNumber = CcliRules.UnknownCcli("Neu") });

        Assert.Equal("Text: X\nBEFG/CS/B4Y – zur freien Verwendung in Gemeinden im BEFG (ehem. Christlicher Sängerbund)", befg.Copyright);
        Assert.Equal("BEFG/CS/B4Y", befg.CcliTag);
        Assert.Matches("^0-NE[0-9A-F]{4}$", unknown.CcliNumber);
        Assert.Equal(("Copyright unbekannt", "Copyright unbekannt"), (unknown.CcliTag, unknown.Copyright));
        // Two placeholders for the same title differ, so unrelated unknown songs get different
        // identity keys.
        Assert.NotEqual(SongIdentity.Key(unknown), SongIdentity.Key(new Song { Title = "Neu", CcliNumber = CcliRules.UnknownCcli("Neu") }));
    }
}
