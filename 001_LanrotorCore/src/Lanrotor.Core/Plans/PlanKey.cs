using System.Globalization;
using System.Security.Cryptography;

namespace Lanrotor.Core.Plans;

/// <summary>Geheime, URL-taugliche Schlüssel freigegebener Ablaufpläne und Namensvorschläge.</summary>
public static class PlanKey
{
    private const string Alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>Neuer Zufallsschlüssel (16 Zeichen a–z, 0–9).</summary>
    public static string New()
    {
        Span<byte> buf = stackalloc byte[16];
        RandomNumberGenerator.Fill(buf);
        var chars = new char[buf.Length];
        for (int i = 0; i < buf.Length; i++) chars[i] = Alphabet[buf[i] % Alphabet.Length];
        return new string(chars);
    }

    /// <summary>Neuer Schlüssel, der in <paramref name="existingKeys"/> nicht vorkommt.</summary>
    public static string New(IEnumerable<string?> existingKeys)
    {
        var taken = new HashSet<string?>(existingKeys, StringComparer.Ordinal);
        string key;
        do key = New(); while (taken.Contains(key));
        return key;
    }

    /// <summary>Planname mit Datum, z. B. „Gottesdienst 14.12.2026"; null = heute.</summary>
    public static string SuggestName(DateTime? date) =>
        "Gottesdienst " + (date ?? DateTime.Today).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
}
