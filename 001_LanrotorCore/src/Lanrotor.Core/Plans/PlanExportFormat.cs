namespace Lanrotor.Core.Plans;

/// <summary>
/// Portable "share a plan" file (<c>.smplan</c>): lets one Lanrotor install send a
/// fully-filled plan to another — e.g. a helper working ahead on another computer.
/// </summary>
public sealed class PlanExportManifest
{
    /// <summary>
    /// A file without FormatVersion reads as 1, because JSON properties that are missing keep these
    /// initialiser values.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string App { get; set; } = "";
    public string PlanName { get; set; } = "";
    public int EntryCount { get; set; }
}

public sealed class PlanExportEntry
{
    public int Order { get; set; }
    public string Title { get; set; } = "";
    public string? CcliNumber { get; set; }
    public int? SongNumber { get; set; }
    public string? Songbook { get; set; }
    /// <summary>Stable identity (CCLI or "SSS-0042", potentially including a spare suffix)
    /// so the receiver can assign an already existing song to the correct one.</summary>
    public string? Identity { get; set; }
    /// <summary>
    /// Defaults to true, so an entry whose JSON omits this shows the secondary text.
    /// </summary>
    public bool ShowSecondary { get; set; } = true;
    public string? SungBlocks { get; set; }
    /// <summary>Entry is an image collection — one image = one slide.</summary>
    public List<PlanImage>? Images { get; set; }
    /// <summary>
    /// An empty list counts the same as null: the entry is not an image collection.
    /// </summary>
    public bool IsImageCollection => Images is { Count: > 0 };
    /// <summary>Entry is a video/presentation slide.</summary>
    public PlanPresentation? Presentation { get; set; }
    /// <summary>
    /// An attached presentation with an empty FileHash is not treated as a presentation.
    /// </summary>
    public bool IsPresentation => Presentation != null && Presentation.FileHash.Length > 0;
}

public sealed class PlanExport
{
    public PlanExportManifest Manifest { get; set; } = new();
    public List<PlanExportEntry> Entries { get; set; } = new();
}

public sealed class PlanImage
{
    public string Name { get; set; } = "";
    public string Mime { get; set; } = "image/png";
    public string Copyright { get; set; } = "";
    public bool HasCopyright => !string.IsNullOrWhiteSpace(Copyright);
    public string Base64 { get; set; } = "";
}
