namespace Lanrotor.Core.Presentations;

/// <summary>Art der Präsentations-Software.</summary>
public enum PresentationEngineKind { LibreOffice, PowerPoint }

/// <summary>
/// Eine laufende Vorführung.
/// </summary>
public interface IPresentationSession : IDisposable
{
    bool IsRunning { get; }
    void Next();
    void Previous();
    /// <summary>
    /// The index is one-based: 1 is the first slide.
    /// </summary>
    void GotoSlide(int oneBasedIndex);
    void Stop();
    event EventHandler? Ended;
}

/// <summary>
/// Gemeinsame Vorführungsschnittstelle für die Betriebsoberfläche.
/// </summary>
public interface IPresentationEngine
{
    PresentationEngineKind Kind { get; }
    bool IsAvailable { get; }

    /// <summary>
    /// Vorschaubilder je Folie erzeugen.
    /// </summary>
    Task RenderThumbnailsAsync(string presentationPath, string outputDir,
        IProgress<double>? progress = null, CancellationToken ct = default);

    /// <param name="target">
    /// Schirm des Beamers (vgl. <see cref="ScreenBounds"/>). <c>null</c> =
    /// Hauptschirm.
    /// </param>
    /// <param name="audioDeviceId">
    /// Bezeichner des Tonausgangs für den Beamer; <c>null</c> = Systemvorgabe.
    /// </param>
    IPresentationSession StartShow(string presentationPath, ScreenBounds? target = null,
        string? audioDeviceId = null);
}

/// <summary>Medien-Art einer Folie (eingebettetes Video bzw. Audio).</summary>
public enum PptMediaKind { None, Video, Audio }
