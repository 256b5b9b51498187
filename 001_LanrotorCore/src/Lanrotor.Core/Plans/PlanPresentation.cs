namespace Lanrotor.Core.Plans;

/// <summary>
/// Plan-Baustein „PowerPoint": Verweis auf eine Präsentation im lokalen Cache (nach Datei-Hash).
/// </summary>
public sealed class PlanPresentation
{
    public string Title { get; set; } = "Präsentation";
    public string FileHash { get; set; } = "";
    public string OriginalName { get; set; } = "";
    public int SlideCount { get; set; }
    public bool HasVideos { get; set; }
    public int ClickSteps { get; set; }
    public long SizeBytes { get; set; }
    /// <summary>Pfad im Online-Speicher (leer = nur lokal).</summary>
    public string StoragePath { get; set; } = "";
}
