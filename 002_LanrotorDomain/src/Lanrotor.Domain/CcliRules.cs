namespace Lanrotor.Domain;

/// <summary>
/// Zentrale Regeln für ungültige/fehlende CCLI-Nummern.
/// "0" = BEFG-Sonderkennzeichnung, "1" = lizenzfrei, leer = unbekannt.
/// "0-…" = vom Programm vergebene eindeutige Ersatznummer für unbekannte CCLI
/// (verhindert, dass viele Lieder gemeinsam als "0" verwechselt werden).
/// </summary>
public static class CcliRules
{
    public const string UnknownPrefix = "0-";

    /// <summary>Beginnt die Nummer mit der Platzhalter-Markierung "0-"?</summary>
    public static bool IsUnknown(string? ccli)
    {
        // Trimmed first so surrounding spaces don't hide the prefix; null is treated as empty.
        var c = (ccli ?? "").Trim();
        return c.StartsWith(UnknownPrefix, StringComparison.Ordinal)
            && c.Length > UnknownPrefix.Length;
    }

    /// <summary>
    /// Baut eine neue eindeutige Ersatznummer für ein unbekanntes CCLI, abgeleitet
    /// vom Titel (die ersten zwei Buchstaben/Ziffern, in Großschrift; Fallback XX) + 4 Zufallszeichen,
    /// z. B. "0-DH3KP2". Sehr kurze Titel werden mit X aufgefüllt.
    /// </summary>
    public static string UnknownCcli(string? title)
    {
        // Example: title "Du bist" gives "DUBIST", then proto "DU"; an empty title gives "XX" and
        // "a" gives "AX".
        var t = new string((title ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        var proto = (t + "XX")[..2];
        // Four hex characters from a fresh Guid. They are not checked against existing numbers, so
        // uniqueness is probable but not guaranteed.
        var rnd = Guid.NewGuid().ToString("N").ToUpperInvariant()[..4];
        return UnknownPrefix + proto + rnd;
    }

    /// <summary>
    /// Kurze Zeile für die Anzeige im Bestand/Editor, z. B. "BEFG/CS/B4Y".
    /// Ersatznummern werden als "Copyright unbekannt" angezeigt.
    /// </summary>
    public static string? Tag(string? ccli)
    {
        var c = (ccli ?? "").Trim();
        // The placeholder check must come before the switch, since the default arm would otherwise
        // return "0-…" verbatim.
        if (IsUnknown(c)) return "Copyright unbekannt";
        return c switch
        {
            "0" => "BEFG/CS/B4Y",
            "1" => "lizenzfrei",
            "" => null,
            _ => c,
        };
    }

    /// <summary>
    /// Standard-Copyright-Absatz für Sonderfälle; null wenn die CCLI keinen
    /// ausgezeichneten Text verlangt (normale Nummer oder ohne Angabe).
    /// </summary>
    public static string? CopyrightNote(string? ccli)
    {
        var c = (ccli ?? "").Trim();
        if (IsUnknown(c)) return "Copyright unbekannt";
        return c switch
        {
            "0" => "BEFG/CS/B4Y – zur freien Verwendung in Gemeinden im BEFG "
                   + "(ehem. Christlicher Sängerbund)",
            "1" => "lizenzfrei",
            _ => null,
        };
    }

    /// <summary>
    /// Schreibt den Sonderfall-Text ins Copyright-Feld, falls noch nicht enthalten. Liefert true bei Änderung.
    /// </summary>
    public static bool EnsureCopyright(Song s)
    {
        var note = CopyrightNote(s.CcliNumber);
        if (note is null) return false;
        var cur = s.Copyright ?? "";
        // A case-insensitive substring test means repeated calls add the note at most once.
        if (cur.Contains(note, StringComparison.OrdinalIgnoreCase)) return false;
        // Existing text is kept; only its trailing whitespace is trimmed before the note goes on a
        // new line.
        s.Copyright = string.IsNullOrWhiteSpace(cur) ? note : cur.TrimEnd() + "\n" + note;
        return true;
    }

    /// <summary>
    /// Haengt einen Text per Zeilenumbruch an den Copyright-Absatz an; leerer Text wird ignoriert.
    /// Liefert true bei Aenderung. Dubletten (Text bereits im Feld) werden nicht erneut angehaengt.
    /// </summary>
    public static bool AppendCopyright(Song s, string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return false;
        var cur = s.Copyright ?? "";
        if (cur.Contains(text, StringComparison.OrdinalIgnoreCase)) return false;
        s.Copyright = string.IsNullOrWhiteSpace(cur) ? text : cur.TrimEnd() + "\n" + text;
        return true;
    }
}
