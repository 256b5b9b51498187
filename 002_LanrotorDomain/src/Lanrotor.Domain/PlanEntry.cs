namespace Lanrotor.Domain;

public sealed class PlanEntry
{
    public int Order { get; set; }
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Nullable. SongIdentityKey is the identity meant for shared plans.
    /// </summary>
    public int? SongId { get; set; }

    /// <summary>Stabiler Liednachweis für gemeinsame Pläne.</summary>
    public string? SongIdentityKey { get; set; }

    /// <summary>Zweitsprache anzeigen.</summary>
    public bool ShowSecondary { get; set; } = true;
    /// <summary>
    /// Comma-separated block labels; null shows every block.
    /// </summary>
    public string? SungBlocks { get; set; }   // z. B. "V1,C1,V2" je Anzeige; null = alle
    public string? Note { get; set; }
    public string? ImagesJson { get; set; }
    public string? PresentationJson { get; set; }
}
