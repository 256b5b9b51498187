using System.IO;
using System.Runtime.InteropServices;
using Lanrotor.Core.Presentations;

namespace Lanrotor.App.Presentations;

/// <summary>
/// PowerPoint via COM (late-bound). Reines BYO: wird nur genutzt, wenn PowerPoint
/// tatsächlich installiert ist. Keine Office-Bibliothek wird mitgeliefert.
/// </summary>
public sealed class PowerPointEngine : IPresentationEngine
{
    public PresentationEngineKind Kind => PresentationEngineKind.PowerPoint;

    /// <summary>Ist PowerPoint auf diesem Rechner registriert (COM-ProgID vorhanden)?</summary>
    public static bool IsInstalled => Type.GetTypeFromProgID("PowerPoint.Application") is not null;

    public bool IsAvailable => IsInstalled;

    /// <summary>
    /// Office tri-state flags use -1 for true, not 1.
    /// </summary>
    private const int MsoTrue = -1;
    private const int MsoFalse = 0;

    public Task RenderThumbnailsAsync(string presentationPath, string outputDir,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            Directory.CreateDirectory(outputDir);
            var pptType = Type.GetTypeFromProgID("PowerPoint.Application")
                ?? throw new InvalidOperationException("PowerPoint ist nicht installiert.");

            dynamic? app = null;
            dynamic? pres = null;
            try
            {
                app = Activator.CreateInstance(pptType);
                // ReadOnly | kein Fenster
                pres = app!.Presentations.Open(presentationPath, MsoTrue, MsoFalse, MsoFalse);

                int count = (int)pres!.Slides.Count;
                for (int i = 1; i <= count; i++)
                {
                    // Checked before each export; the finally block still closes PowerPoint when
                    // this throws.
                    ct.ThrowIfCancellationRequested();
                    // Slides are 1-based in COM, but file names are 0-based and padded to three
                    // digits: slide 1 becomes slide-000.png.
                    string file = Path.Combine(outputDir, $"slide-{i - 1:000}.png");
                    pres.Slides[i].Export(file, "PNG", 1920, 1080);
                    // Fraction of slides done, e.g. 3 of 12 gives 0.25; Math.Max keeps the divisor
                    // at least 1.
                    progress?.Report(i / (double)Math.Max(1, count));
                }
            }
            finally
            {
                // PowerPoint sauber freigeben, sonst bleibt ein Hintergrundprozess stehen.
                try { pres?.Close(); } catch { }
                try { app?.Quit(); } catch { }
                // Released only after Close and Quit have been attempted.
                Release(pres); Release(app);
            }
        }, ct);
    }

    public IPresentationSession StartShow(string presentationPath, ScreenBounds? target = null, string? audioDeviceId = null)
    {
        var pptType = Type.GetTypeFromProgID("PowerPoint.Application")
            ?? throw new InvalidOperationException("PowerPoint ist nicht installiert.");

        dynamic app = Activator.CreateInstance(pptType)!;
        dynamic? pres = null, window;
        try
        {
            app.Visible = MsoTrue;
            // Unlike thumbnail export, the file opens writable and with a window, because the
            // slide show needs one.
            pres = app.Presentations.Open(presentationPath, MsoFalse, MsoFalse, MsoTrue);
            dynamic settings = pres.SlideShowSettings;
            window = settings.Run();
        }
        catch
        {
            // Öffnen oder Start gescheitert: PowerPoint freigeben, sonst bleibt ein Hintergrundprozess stehen.
            new PowerPointSession(app, pres, null).Dispose();
            throw;
        }

        var session = new PowerPointSession(app, pres, window);

        // PowerPoint kennt keine Audio-Geräte-Wahl pro Lauf → Fenster auf die Ziel-Schiene verschieben
        if (target is not null)
        {
            try
            {
                IntPtr hwnd = (IntPtr)window.HWND;
                PresentationInterop.MoveWindow(hwnd, target.Value);
            }
            catch { /* Fenster noch nicht da / nicht verfügbar — ohne Positionierung weiter */ }
        }

        return session;
    }

    private static void Release(object? o)
    {
        // Errors are swallowed so cleanup of the other object still runs.
        try { if (o is not null && Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o); }
        catch { }
    }
}
