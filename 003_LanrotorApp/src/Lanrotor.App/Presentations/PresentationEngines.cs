using Lanrotor.Core.Presentations;
using Lanrotor.Core.Settings;

namespace Lanrotor.App.Presentations;

/// <summary>Выбор движка показа по настройке (PowerPoint — опция с фоллбэком на штатный LibreOffice).</summary>
public static class PresentationEngines
{
    /// <summary>Найден ли PowerPoint (для UI).</summary>
    public static bool PowerPointAvailable => PowerPointEngine.IsInstalled;

    public static IPresentationEngine Resolve(PresentationEngineKind kind) =>
        kind == PresentationEngineKind.PowerPoint && PowerPointEngine.IsInstalled
            ? new PowerPointEngine()
            : new LibreOfficeEngine();

    /// <summary>Движок по текущей настройке приложения; при сбое чтения — LibreOffice.</summary>
    public static IPresentationEngine Preferred()
    {
        try { return Resolve(SettingsStore.CreateDefault().Load().PresentationEngine); }
        catch { return new LibreOfficeEngine(); }
    }
}
