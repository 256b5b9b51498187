/*
 * Builds a grouping key for a song from the strongest identifier it has. The order is a
 * placeholder CCLI, then a CCLI with enough digits, then number plus songbook, and finally the
 * normalized title.
 */
namespace Lanrotor.Domain;

/// <summary>Eindeutige Liedidentität (Merge-Cluster). Kernprinzip: gleicher Text ≠ gleiches Lied.</summary>
public static class SongIdentity
{
    public static bool HasUniqueCcli(string? ccli, out string digits)
    {
        // Digits are collected from anywhere in the string. "CCLI 123-4567" gives "1234567", while
        // "0" or "1" have too few digits to count.
        digits = new string((ccli ?? "").Where(char.IsDigit).ToArray());
        return digits.Length >= 4;
    }

    public static string NormBook(string? book) =>
        string.Join(' ', (book ?? "").ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));

    public static string NormText(string? s)
    {
        var clean = new string((s ?? "").ToLowerInvariant()
            .Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)).ToArray());
        // Splitting only on the space character, so tabs or line breaks inside the text stay part
        // of a word.
        return string.Join(' ', clean.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    public static string Key(Song s) => Key(s.CcliNumber, s.SongNumber, s.Songbook, s.Title);

    public static string Key(string? ccli, int? number, string? book, string? title)
    {
        // Ersatznummern ("0-…") sind eindeutig und werden selbst als Schlüssel genutzt,
        // sonst würden alle Lieder mit unbekannter CCLI im Import verwechselt.
        if (CcliRules.IsUnknown(ccli))
            return "ccli:" + (ccli ?? "").Trim().ToLowerInvariant();
        if (HasUniqueCcli(ccli, out var digits)) return "ccli:" + digits;
        // Example: book "Feiern  und Loben" with number 12 gives "nr:feiern und loben|12"; without
        // a non-blank book the title is used.
        if (number is { } n && !string.IsNullOrWhiteSpace(book))
            return "nr:" + NormBook(book) + "|" + n;
        return "title:" + NormText(title);
    }
}
