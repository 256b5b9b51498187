using Lanrotor.Core.Presentations;
using Lanrotor.Core.Settings;

namespace Lanrotor.App.Presentations;

/// <summary>Wahl der Vorführungs-Engine nach der Einstellung (PowerPoint als Option, sonst das mitgelieferte LibreOffice).</summary>
public static class PresentationEngines
{
    /// <summary>Ist PowerPoint installiert (für die Oberfläche)?</summary>
    public static bool PowerPointAvailable => PowerPointEngine.IsInstalled;

    /// <summary>
    /// PowerPoint is used only when requested and installed; otherwise LibreOffice.
    /// </summary>
    public static IPresentationEngine Resolve(PresentationEngineKind kind) =>
        kind == PresentationEngineKind.PowerPoint && PowerPointEngine.IsInstalled
            ? new PowerPointEngine()
            : new LibreOfficeEngine();

    /// <summary>Engine nach der aktuellen Programmeinstellung; lässt sie sich nicht lesen, LibreOffice.</summary>
    public static IPresentationEngine Preferred()
    {
        // Settings are read on each call, so a changed choice applies to the next engine; any read
        // error gives LibreOffice.
        try { return Resolve(SettingsStore.CreateDefault().Load().PresentationEngine); }
        catch { return new LibreOfficeEngine(); }
    }
}
