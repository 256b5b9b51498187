/*
 * A three-part program version that is compared field by field and parsed leniently from feed
 * strings. The current version is read once from the entry assembly.
 */
using System.Reflection;

namespace Lanrotor.Core.Updates;

/// <summary>Programmversion „Major.Minor.Patch" zum Vergleich mit dem Update-Feed.</summary>
public readonly record struct AppVersion(int Major, int Minor, int Patch) : IComparable<AppVersion>
{
    /// <summary>Version des laufenden Programms (aus der Assemblyversion).</summary>
    public static AppVersion Current { get; } = FromAssembly();

    public static string CurrentDisplay => Current.ToString();

    private static AppVersion FromAssembly()
    {
        var v = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
        // Without an assembly version the result is 1.0.0. An unspecified build number of -1
        // becomes 0.
        return v is null ? new AppVersion(1, 0, 0) : new AppVersion(v.Major, v.Minor, Math.Max(0, v.Build));
    }

    /// <summary>Liest „1.2", „1.2.3" oder „v1.2.3-beta"; fehlende Teile zählen als 0.</summary>
    public static bool TryParse(string? text, out AppVersion version)
    {
        version = default;
        // "v1.2.3-beta" becomes "1.2.3": the leading v is removed, and everything from the first
        // "-", "+" or space on is cut.
        var t = (text ?? "").Trim().TrimStart('v', 'V');
        int cut = t.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut >= 0) t = t[..cut];
        var parts = t.Split('.');
        // Split always yields at least one part, so only more than four parts are rejected. An
        // empty text fails at int.TryParse.
        if (parts.Length is < 1 or > 4) return false;
        var n = new int[3];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], out var p) || p < 0) return false;
            if (i < 3) n[i] = p;
        }
        version = new AppVersion(n[0], n[1], n[2]);
        return true;
    }

    /// <summary>
    /// The numbers are compared, not the text, so 1.10.0 is greater than 1.9.5.
    /// </summary>
    public int CompareTo(AppVersion other) =>
        Major != other.Major ? Major.CompareTo(other.Major)
        : Minor != other.Minor ? Minor.CompareTo(other.Minor)
        : Patch.CompareTo(other.Patch);

    public static bool operator <(AppVersion a, AppVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(AppVersion a, AppVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(AppVersion a, AppVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(AppVersion a, AppVersion b) => a.CompareTo(b) >= 0;

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
