/*
 * Shows PowerPoint and Keynote files through a bundled or installed LibreOffice. For thumbnails,
 * RenderThumbnailsAsync runs soffice headless to convert the file to PDF in a throwaway temp
 * folder and waits for it through RunAsync with a four-minute limit. RenderPdfToPngs then
 * rasterises each PDF page to a numbered PNG, and progress is reported in two halves. StartShow
 * instead launches soffice in show mode and wraps the process in a session object. Each entry
 * point first resolves soffice through FindSoffice, so availability and both operations share one
 * lookup order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Lanrotor.Core.Presentations;

namespace Lanrotor.App.Presentations;

/// <summary>
/// PowerPoint und Keynote ohne Microsoft Office anzeigen. LibreOffice wird einmal als
/// Umwandler in PDF-Form gerufen, die PDF unter .NET nach PNG gerendert und von da aus als
/// normales Bild abgespielt. Die Live-Sitzung startet LibreOffice im Präsentationsmodus.
/// </summary>
public sealed class LibreOfficeEngine : IPresentationEngine
{
  public PresentationEngineKind Kind => PresentationEngineKind.LibreOffice;
  public bool IsAvailable => FindSoffice() is not null;

  /// <summary>
  /// Checks a copy next to the application first, then the 64-bit and the 32-bit default install
  /// folders, and returns the first path that exists, or null when none does; IsAvailable depends
  /// on this result.
  /// </summary>
  public static string? FindSoffice()
  {
    var candidates = new[]
    {
      Path.Combine(AppContext.BaseDirectory, "LibreOffice", "program", "soffice.exe"),
      @"C:\Program Files\LibreOffice\program\soffice.exe",
      @"C:\Program Files (x86)\LibreOffice\program\soffice.exe",
    };
    foreach (var c in candidates)
      if (File.Exists(c)) return c;
    return null;
  }

  public async Task RenderThumbnailsAsync(string presentationPath, string outputDir,
    IProgress<double>? progress = null, CancellationToken ct = default)
  {
    var soffice = FindSoffice() ?? throw new InvalidOperationException("LibreOffice (soffice.exe) wurde nicht gefunden.");
    if (!File.Exists(presentationPath)) throw new FileNotFoundException("Präsentationsdatei nicht gefunden.", presentationPath);
    Directory.CreateDirectory(outputDir);

    // --nodefault/--nofirststartwizard: nichts öffnet sich, nur die Umwandlung.
    var work = Directory.CreateTempSubdirectory("fendavel_ppt_");
    try
    {
      // Points LibreOffice at a fresh user profile inside the temp folder through
      // -env:UserInstallation, written as a file URL with forward slashes, so the conversion does
      // not use the default profile and the profile is deleted along with the folder.
      var profile = Path.Combine(work.FullName, "profile");
      Directory.CreateDirectory(profile);
      var profileUrl = "file:///" + profile.Replace('\\', '/');
      var args = new[]
      {
        "--headless", "--norestore", "--nolockcheck", "--nodefault", "--nofirststartwizard",
        "--convert-to", "pdf", "--outdir", work.FullName, presentationPath,
        $"-env:UserInstallation={profileUrl}"
      };
      await RunAsync(soffice, args, TimeSpan.FromMinutes(4), ct).ConfigureAwait(false);
      // The conversion counts as the first half of progress, and page rendering fills 0.5 to 1.
      progress?.Report(0.5);

      // LibreOffice names its output after the input file, so deck.pptx is expected as deck.pdf in
      // the work folder; a missing file means the conversion failed even if the process exited
      // normally.
      var pdf = Path.Combine(work.FullName, Path.GetFileNameWithoutExtension(presentationPath) + ".pdf");
      if (!File.Exists(pdf))
        throw new InvalidOperationException("LibreOffice konnte die Datei nicht in eine PDF umwandeln.");

      RenderPdfToPngs(pdf, outputDir, progress, ct);
    }
    finally
    {
      // Deletion failures are swallowed so they never replace the result or the exception of the
      // try block.
      try { work.Delete(true); } catch { /* bereinigt sich beim nächsten Doppelklick selbst */ }
    }
  }

  /// <summary>
  /// PDF → PNG über Docnet.Core, bewusst nicht über LibreOffice selbst.
  /// </summary>
  static void RenderPdfToPngs(string pdfPath, string outDir, IProgress<double>? progress, CancellationToken ct)
  {
    var pdfBytes = File.ReadAllBytes(pdfPath);

    using var docReader = Docnet.Core.DocLib.Instance.GetDocReader(
      pdfBytes, new Docnet.Core.Models.PageDimensions(1080, 1920));

    var count = docReader.GetPageCount();
    for (var i = 0; i < count; i++)
    {
      // Cancellation is checked between pages, and PNGs already written stay in the output folder.
      ct.ThrowIfCancellationRequested();
      using var pageReader = docReader.GetPageReader(i);
      var rgba = pageReader.GetImage();
      var width = pageReader.GetPageWidth();
      var height = pageReader.GetPageHeight();

      // The stride is width × 4 because each pixel takes four bytes, so a page 1080 pixels wide
      // gives 4320 bytes per row.
      var bitmap = BitmapSource.Create(width, height, 96, 96,
        System.Windows.Media.PixelFormats.Bgra32, null, rgba, width * 4);
      var encoder = new PngBitmapEncoder();
      encoder.Frames.Add(BitmapFrame.Create(bitmap));
      // Three-digit, zero-padded names keep the slides sorted by name: page 0 becomes
      // slide-000.png and page 12 becomes slide-012.png.
      using var fs = File.Create(Path.Combine(outDir, $"slide-{i:000}.png"));
      encoder.Save(fs);

      // Example: with 10 pages, the report after the fourth page is 0.5 + 0.5 × 0.4 = 0.7.
      progress?.Report(0.5 + 0.5 * ((i + 1) / (double)Math.Max(1, count)));
    }
  }

  public IPresentationSession StartShow(string presentationPath, ScreenBounds? target = null, string? audioDeviceId = null)
  {
    var soffice = FindSoffice() ?? throw new InvalidOperationException("LibreOffice (soffice.exe) wurde nicht gefunden.");

    var psi = new ProcessStartInfo(soffice)
    {
      UseShellExecute = false,
    };
    psi.ArgumentList.Add("--show");
    psi.ArgumentList.Add(presentationPath);
    if (Process.Start(psi) is not { } process)
      throw new InvalidOperationException("LibreOffice konnte nicht gestartet werden.");

    var session = new LibreOfficeSession(process);
    // The move to the target monitor is started without awaiting it, so StartShow returns as soon
    // as the process is running.
    if (target is { } monitor) _ = session.MoveToMonitorAsync(monitor);
    return session;
  }

  static async Task RunAsync(string exe, IEnumerable<string> args, TimeSpan timeout, CancellationToken ct)
  {
    var startInfo = new ProcessStartInfo(exe)
    {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardError = true, RedirectStandardOutput = true,
    };
    foreach (var arg in args) startInfo.ArgumentList.Add(arg);
    using var proc = new Process
    {
      StartInfo = startInfo
    };
    proc.Start();
    // A linked source combines the caller's token with the timeout, so the wait ends on whichever
    // fires first.
    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    timeoutCts.CancelAfter(timeout);
    try { await proc.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false); }
    catch (OperationCanceledException)
    {
      // Kill(true) ends the whole process tree, not only the top soffice process.
      try { if (!proc.HasExited) proc.Kill(true); } catch { /* bereits beendet */ }
      ct.ThrowIfCancellationRequested();   // vom Aufrufer abgebrochen, keine Zeitüberschreitung
      throw new TimeoutException("LibreOffice hat zu lange gebraucht und wurde abgebrochen.");
    }
  }
}
