namespace Lanrotor.Core.Backup;

#region Sicherung & Wiederherstellung

/// <summary>
/// ImportAsync handles Replace, Overwrite and Merge explicitly. Every other value behaves like
/// Skip.
/// </summary>
public enum RestoreMode
{
    /// <summary>Gleiches Lied wird übersprungen.</summary>
    Skip,
    /// <summary>Fehlendes ergänzen; Vorhandenes bleibt unberührt.</summary>
    Merge,
    /// <summary>Vorhandenes Lied wird mit der Sicherung überschrieben.</summary>
    Overwrite,
    /// <summary>Bestand vorher komplett leeren, dann alles anlegen.</summary>
    Replace,
}

#endregion
