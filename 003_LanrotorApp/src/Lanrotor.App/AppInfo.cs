using System;
using System.Reflection;

namespace Lanrotor.App;

/// <summary>Versionsdaten aus den Assemblyinformationen</summary>
public static class AppInfo
{
    public static string Version { get; } = ResolveVersion();

    public static string VersionLine => "Version " + Version;

    /// <summary>
    /// Recomputed on every read, so the year follows the current clock.
    /// </summary>
    public static string CopyrightLine => $"© JallaVio {DateTime.Now.Year}";

    private static string ResolveVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        if (assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion is { } info
            && !string.IsNullOrWhiteSpace(info))
        {
            int plus = info.IndexOf('+');
            // Cuts off build metadata after '+', e.g. "2.3.1+abc" becomes "2.3.1".
            return plus < 0 ? info : info[..plus];
        }

        var version = assembly.GetName().Version;
        // Falls back to three version parts, or "1.0.0" when the assembly has no version.
        return version is null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }
}
