namespace Lanrotor.Core;

/// <summary>Datenordner des Programms unter den lokalen Anwendungsdaten des Benutzers (…/Lanrotor).</summary>
public static class AppPaths
{
    public static string Root { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanrotor");

    /// <summary>Pfad unterhalb von <see cref="Root"/>.</summary>
    public static string Combine(params string[] parts) => Path.Combine([Root, .. parts]);
}
