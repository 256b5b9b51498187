using Lanrotor.Domain;

namespace Lanrotor.Tests;

public class SongIdentityTests
{
    [Theory]
    [InlineData("0-AB12CD", 5, "Buch", "Titel", "ccli:0-ab12cd")]
    [InlineData("CCLI 7012345", 5, "Buch", "Titel", "ccli:7012345")]
    [InlineData("123", 12, "Feiern  &  Loben", "Titel", "nr:feiern & loben|12")]
    [InlineData("", null, "Buch", "Herr, dein Wort!", "title:herr dein wort")]
    [InlineData("0", 7, null, "Großer Gott", "title:großer gott")]
    public void Key_PicksPlaceholderCcliBookNumberOrTitle(string ccli, int? number, string? book, string title, string expected)
        => Assert.Equal(expected, SongIdentity.Key(ccli, number, book, title));
}
