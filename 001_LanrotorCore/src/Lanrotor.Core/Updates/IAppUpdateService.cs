namespace Lanrotor.Core.Updates;

/// <summary>
/// Prüft, lädt und startet Updates — unabhängig von der Oberfläche.
/// </summary>
public interface IAppUpdateService
{
    /// <summary>Neue Fassung über der installierten? (<c>null</c> = aktuell.)</summary>
    Task<UpdateManifest?> CheckForUpdateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Lädt den Installer und liefert seinen Pfad.
    /// </summary>
    Task<string> DownloadInstallerAsync(UpdateManifest manifest,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>Startet den Installer.</summary>
    void LaunchInstaller(string installerPath);
}
